using Newtonsoft.Json.Linq;
using CRUD_Models_EnvironmentValue_EnvironmentValueEntity = CRUD.Models.EnvironmentValue.EnvironmentValueEntity;

namespace ELTATIX.Sources.PROCESS
{
    /// <summary>
    /// InitObject процесса System.Contour.GetInfo
    /// </summary>
    public class SystemContourGetInfoInitObject
    {
    }

    /// <summary>
    /// Контекст процесса System.Contour.GetInfo
    /// </summary>
    public class SystemContourGetInfoContext
    {
        /// <summary>
        /// Информация о пользователе
        /// </summary>
        public JObject Identity { get; set; }

        /// <summary>
        /// Конфигурация проекта WFM/Platform
        /// </summary>
        public JObject Protection { get; set; }

        /// <summary>
        /// Переменные среды
        /// </summary>
        public CRUD_Models_EnvironmentValue_EnvironmentValueEntity[] Env { get; set; }

        /// <summary>
        /// Массив артефактов
        /// </summary>
        public JArray Artifacts { get; set; }

        /// <summary>
        /// Массив объектов с названиями и кодами проектов
        /// </summary>
        public JArray Projects { get; set; }
    }

    /// <summary>
    /// Результат процесса System.Contour.GetInfo
    /// </summary>
    public class SystemContourGetInfoProcessResult
    {
        /// <summary>
        /// Информация о пользователе
        /// </summary>
        public JObject Identity { get; set; }

        /// <summary>
        /// Конфигурация проекта WFM/Platform
        /// </summary>
        public JObject Protection { get; set; }

        /// <summary>
        /// Переменные среды
        /// </summary>
        public CRUD_Models_EnvironmentValue_EnvironmentValueEntity[] Env { get; set; }

        /// <summary>
        /// Массив объектов с названиями и кодами проектов
        /// </summary>
        public JArray Projects { get; set; }
    }
}
