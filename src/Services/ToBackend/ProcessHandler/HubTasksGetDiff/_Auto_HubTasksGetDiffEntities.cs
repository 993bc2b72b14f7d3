namespace ELTATIX.Sources.PROCESS
{
    using System.Linq.Expressions;
    using CRUD.Models.Issue;

    /// <summary>
    /// Input of HubTasksGetDiff. A string the caller leaves out stays null, and a missing IssueId
    /// stays 0.
    /// </summary>
    public class HubTasksGetDiffInitObject
    {
        /// <summary>
        /// Идентификатор задачи</summary>
        public long IssueId{ get; set; } = default;
        /// <summary>
        /// Продуктовый уровень</summary>
        public string Layer{ get; set; } = default;
        /// <summary>
        /// Путь файла слоя</summary>
        public string Path{ get; set; } = default;
        /// <summary>
        /// Вид объекта внутри слоя</summary>
        public string Kind{ get; set; } = default;
    }

    /// <summary>
    /// Working state that the HubTasksGetDiff steps share. Every property starts as null, so a step
    /// that reads a value has to run after the step that sets it. Before is the file text at
    /// BaseCommit and After is the text at HeadCommit, so each pair must come from the same
    /// comparison.
    /// </summary>
    public class HubTasksGetDiffContext
    {
        /// <summary>
        /// Задача</summary>
        public IssueEntity Issue{ get; set; } = default;
        /// <summary>
        /// Базовая ветка задачи</summary>
        public string BaseBranch{ get; set; } = default;

        /// <summary>
        /// Репозиторий слоя</summary>
        public string Repo{ get; set; } = default;
        /// <summary>
        /// Ссылка на базу сравнения</summary>
        public string BaseRef{ get; set; } = default;

        /// <summary>
        /// Режим итога</summary>
        public string Mode{ get; set; } = default;
        /// <summary>
        /// Откуда считать</summary>
        public string FromRef{ get; set; } = default;
        /// <summary>
        /// Куда считать</summary>
        public string ToRef{ get; set; } = default;
        /// <summary>
        /// Начало сравнения</summary>
        public string BaseCommit{ get; set; } = default;
        /// <summary>
        /// Конец сравнения</summary>
        public string HeadCommit{ get; set; } = default;

        /// <summary>
        /// Текст файла в коммите BaseCommit</summary>
        public string Before{ get; set; } = default;
        /// <summary>
        /// Текст файла в коммите HeadCommit</summary>
        public string After{ get; set; } = default;
    }

    /// <summary>
    /// Output sent back to the caller. It is a subset of the context and leaves out Issue, Repo,
    /// the refs and Mode. When copying from the context, keep Before with BaseCommit and After with
    /// HeadCommit, or the texts will not match their commits.
    /// </summary>
    public class HubTasksGetDiffProcessResult
    {
        /// <summary>
        /// Продуктовый уровень</summary>
        public string Layer{ get; set; } = default;
        /// <summary>
        /// Путь файла слоя</summary>
        public string Path{ get; set; } = default;
        /// <summary>
        /// Откуда считалось сравнение</summary>
        public string BaseCommit{ get; set; } = default;
        /// <summary>
        /// Куда считалось сравнение</summary>
        public string HeadCommit{ get; set; } = default;
        /// <summary>
        /// Текст файла в коммите BaseCommit</summary>
        public string Before{ get; set; } = default;
        /// <summary>
        /// Текст файла в коммите HeadCommit</summary>
        public string After{ get; set; } = default;
    }

    /// <summary>
    /// Коды ошибок HubTasksGetDiff
    /// </summary>
    public class HubTasksGetDiffErrors
    {
        /// <summary>
        /// Задачи нет — удалена или ссылка устарела</summary>
        [System.ComponentModel.Description("Задачи нет — удалена или ссылка устарела")]
        public const string TaskNotFound = "TaskNotFound";
        /// <summary>
        /// У задачи ещё нет ветки — сравнивать нечего</summary>
        [System.ComponentModel.Description("У задачи ещё нет ветки — сравнивать нечего")]
        public const string TaskHasNoBranch = "TaskHasNoBranch";
        /// <summary>
        /// Путь не похож на путь файла слоя</summary>
        [System.ComponentModel.Description("Путь не похож на путь файла слоя")]
        public const string PathInvalid = "PathInvalid";
        /// <summary>
        /// Репозитория нет в реестре кода</summary>
        [System.ComponentModel.Description("Репозитория нет в реестре кода")]
        public const string RepositoryUnknown = "RepositoryUnknown";
        /// <summary>
        /// Слой не найден или без репозитория</summary>
        [System.ComponentModel.Description("Слой не найден или без репозитория")]
        public const string LayerUnknown = "LayerUnknown";
    }
}
