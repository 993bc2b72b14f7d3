using Newtonsoft.Json.Linq;

namespace ELTATIX.Sources.PROCESS
{
    /// <summary>
    /// Exchange — данные, которые процесс отдаёт по результату. Оболочка
    /// статуса (выполнен/ошибка) добавит ядро ExecutorProcess сам.
    /// </summary>
    public class HubCommonReleasesBranchesCreateProcessResult
    {
        public string Name { get; set; }
        public string From { get; set; }
        /// <summary>
        /// This has the same JArray type as the context's Created, which collects the per-layer
        /// PLATFORM responses.
        /// </summary>
        public JArray Layers { get; set; }
    }
}
