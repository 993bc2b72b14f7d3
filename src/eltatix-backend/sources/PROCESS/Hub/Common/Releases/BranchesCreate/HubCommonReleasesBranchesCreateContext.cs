using CRUD.Models.AdapterRepository;
using CRUD.Models.Layer;
using CRUD.Models.Project;
using Newtonsoft.Json.Linq;

namespace ELTATIX.Sources.PROCESS
{
    /// <summary>
    /// Состояние 1-го процесса HUB.Common.Releases.BranchesCreate.
    /// Всё, что вычисляется один раз и нужно дальнейшим шагам,
    /// живёт здесь — ни один из них не считает его заново.
    ///
    /// BranchCreate по одному слою не возвращает JArray, поэтому коллекцию
    /// собирает УЗЕЛ — после шагов пишет в Created каждый результат цикла.
    /// </summary>
    public class HubCommonReleasesBranchesCreateContext
    {
        /// <summary>
        /// Проект — читается в первом шаге и нужен здесь всегда.
        /// </summary>
        public ProjectEntity Project { get; set; }

        /// <summary>
        /// Id слоёв — считаются в первом шаге из Project. Нужны и этапу
        /// и результату, поэтому живут в идентификаторах, а сущности
        /// берутся отдельным запросом в третьем шаге.
        /// </summary>
        public long[] LayerIds { get; set; }

        /// <summary>
        /// Слои — читаются в третьем шаге и вычисляют только список кода
        /// из четвёртого, после цикла не нужны — отдельного блока Loaded нет.
        /// </summary>
        public LayerEntity[] Layers { get; set; }

        /// <summary>
        /// Репозитории, на которых действительно есть ветка, — считаемое.
        /// Нужны этапу, который проверяет ожидание, и результату, где видны.
        /// </summary>
        public AdapterRepositoryEntity[] Repositories { get; set; } = new AdapterRepositoryEntity[0];

        /// <summary>
        /// Ответы PLATFORM по каждому слою — собирается УЗЕЛ в цикле
        /// BranchCreate, поэтому без Loaded: цикл его не читает.
        /// </summary>
        public JArray Created { get; set; }
    }
}
