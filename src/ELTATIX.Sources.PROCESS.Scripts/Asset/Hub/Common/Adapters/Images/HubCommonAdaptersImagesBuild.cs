using System;
using System.ComponentModel;
using CRUD.Models.AdapterImage;
using CRUD.Models.AdapterImageBuild;
using CRUD.Models.AdapterRepository;
using CRUD.Models.Issue;
using Newtonsoft.Json.Linq;

namespace ELTATIX.Sources.PROCESS
{
    /// <summary>
    /// Сборка образа адаптера.
    /// </summary>
    public class HubCommonAdaptersImagesBuildInitObject
    {
        /// <summary>
        /// Образ из реестра кода, который собирается
        /// </summary>
        public string Image { get; set; }
        /// <summary>
        /// Задача сборки
        /// </summary>
        public long? IssueId { get; set; }
        /// <summary>
        /// Ветка сборки
        /// </summary>
        public string Branch { get; set; }
        /// <summary>
        /// Версия сборки
        /// </summary>
        public string Version { get; set; }
    }

    /// <summary>
    /// Контекст
    /// </summary>
    public class HubCommonAdaptersImagesBuildContext
    {
        /// <summary>
        /// Найденная запись образа
        /// </summary>
        public AdapterImageEntity Image { get; set; }
        /// <summary>
        /// Найденная задача
        /// </summary>
        public IssueEntity Issue { get; set; }
        /// <summary>
        /// Репозитории образа
        /// </summary>
        public AdapterRepositoryEntity[] Repositories { get; set; }
        /// <summary>
        /// Вид задачи
        /// </summary>
        public string Kind { get; set; }
        /// <summary>
        /// Имя задачи сборки
        /// </summary>
        public string Job { get; set; }
        /// <summary>
        /// Аргументы вызова задачи
        /// </summary>
        public string[] ScriptArgs { get; set; }
        /// <summary>
        /// Созданная запись сборки
        /// </summary>
        public AdapterImageBuildEntity Build { get; set; }
        /// <summary>
        /// Версия сборки
        /// </summary>
        public string Version { get; set; }
        /// <summary>
        /// Ревизии репозиториев
        /// </summary>
        public JArray Refs { get; set; }
        /// <summary>
        /// Причина неудачи сборки
        /// </summary>
        public string Failure { get; set; }
    }

    /// <summary>
    /// Результат
    /// </summary>
    public class HubCommonAdaptersImagesBuildProcessResult
    {
        /// <summary>
        /// Запись сборки
        /// </summary>
        public AdapterImageBuildEntity Build { get; set; }
    }

    /// <summary>
    /// Error codes of the image build process. Each constant's value is its own name through
    /// nameof, so renaming a constant also changes the code string that callers compare against.
    /// The Description attribute holds the same text as the summary above it, so edit the two
    /// together.
    /// </summary>
    public class HubCommonAdaptersImagesBuildErrors
    {
        /// <summary>
        /// Образа нет в реестре кода
        /// </summary>
        [Description("Образа нет в реестре кода")]
        public const string ImageNotFound = nameof(ImageNotFound);

        /// <summary>
        /// Задачи нет — удалена или ссылка устарела
        /// </summary>
        [Description("Задачи нет — удалена или ссылка устарела")]
        public const string TaskNotFound = nameof(TaskNotFound);

        /// <summary>
        /// Задача ещё не в работе — веток задачи нет
        /// </summary>
        [Description("Задача ещё не в работе — веток задачи нет")]
        public const string TaskNotStarted = nameof(TaskNotStarted);

        /// <summary>
        /// Сборка не прошла (ошибка компиляции, версия занята) — запись сборки
        /// failed, ничего не опубликовано
        /// </summary>
        [Description("Сборка не прошла (ошибка компиляции, версия занята) — запись сборки failed, ничего не опубликовано")]
        public const string ImageBuildFailed = nameof(ImageBuildFailed);
    }
}
