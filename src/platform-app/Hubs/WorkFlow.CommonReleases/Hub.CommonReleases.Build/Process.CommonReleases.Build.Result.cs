/*
 * Defines the result object returned when the build process ends and the set of refusal codes it
 * can report. Each refusal code is a string constant whose value equals its own name, so callers
 * compare plain strings, and its Description attribute carries the Russian message shown to a
 * person. The codes fit the context's string RejectCode property.
 */
namespace ELTATIX.Sources.PROCESS
{
    /// <summary>
    /// Terminal outcome ({ReleaseId, Version, Package, OperationId, LogName}). Package = released image
    /// identifier — docker id (canonical sha256) or {registry.path}/{package}:{version}. null on refusal.
    /// </summary>
    public class HubCommonReleasesBuildProcessResult
    {
        /// <summary>
        /// ReleaseId is a non-nullable long, so a result that never had it set reads as 0, not
        /// null.
        /// </summary>
        public long ReleaseId { get; set; }
        public string? Version { get; set; }
        public string? Package { get; set; }
        /// <summary>
        /// OperationId and LogName have the same names and types as the context's properties, so
        /// they can be copied across directly.
        /// </summary>
        public long OperationId { get; set; }
        public string? LogName { get; set; }
    }

    /// <summary>
    /// Refusal codes of the build process (STD-063: the refusal object and its errors live in the process file,
    /// reachable by the init-calling service in one hop).
    /// </summary>
    public class HubCommonReleasesBuildErrors
    {
        /// <summary>
        /// Description is attribute metadata on a const field, so the message is read through
        /// reflection on the field, never from the constant's value.
        /// </summary>
        [System.ComponentModel.Description("Проекта нет — удалён или ссылка устарела")]
        public const string ProjectNotFound = "ProjectNotFound";

        /// <summary>
        /// The message asks for a dotted number such as 1.4.0.
        /// </summary>
        [System.ComponentModel.Description("Версия релиза — номер вида 1.4.0")]
        public const string VersionInvalid = "VersionInvalid";

        [System.ComponentModel.Description("У адаптера проекта нет текущей версии, а релиз его не пересобирает — заполнить в Servers → Code → Images")]
        public const string AdapterVersionMissing = "AdapterVersionMissing";

        /// <summary>
        /// The message says to wait until the other release is released or failed, or to retire it.
        /// </summary>
        [System.ComponentModel.Description("В полёте другой релиз — дождаться released/failed или снять (retired)")]
        public const string ReleaseInFlight = "ReleaseInFlight";

        /// <summary>
        /// The message says the version is not higher than the last successful one, the same
        /// baseline the context keeps as LastVersion.
        /// </summary>
        [System.ComponentModel.Description("Версия не выше последней успешной")]
        public const string ReleaseVersionGate = "ReleaseVersionGate";

        [System.ComponentModel.Description("Права без каталога или без роли — привязать, Seed, Commit")]
        public const string PermissionsAuditGate = "PermissionsAuditGate";

        [System.ComponentModel.Description("Незакоммиченные права — Commit перед сборкой")]
        public const string PermissionsDraftsGate = "PermissionsDraftsGate";

        [System.ComponentModel.Description("Задачи релиза не найдены")]
        public const string ReleaseTasksUnknown = "ReleaseTasksUnknown";

        [System.ComponentModel.Description("В релиз идут только задачи проекта в статусе done с веткой")]
        public const string ReleaseTasksNotReady = "ReleaseTasksNotReady";

        [System.ComponentModel.Description("Хотфиксы и обычные задачи в один релиз не собираются")]
        public const string ReleaseTasksMixed = "ReleaseTasksMixed";

        [System.ComponentModel.Description("Права не собираются по слоям бандла")]
        public const string PermissionsBundleGate = "PermissionsBundleGate";

        [System.ComponentModel.Description("У артефактов dynamic-слоёв есть зависимые в релизных слоях")]
        public const string ReleaseLayerBoundary = "ReleaseLayerBoundary";

        [System.ComponentModel.Description("У проекта нет слоёв с репозиторием")]
        public const string ProjectHasNoLayers = "ProjectHasNoLayers";

        [System.ComponentModel.Description("Платформа режет только ветки rel/{ver} и hotfix/*")]
        public const string BranchNameInvalid = "BranchNameInvalid";

        [System.ComponentModel.Description("Ветка режется только от dev или master")]
        public const string BranchBaseInvalid = "BranchBaseInvalid";

        [System.ComponentModel.Description("Для слияния нужны две разные ветки")]
        public const string MergeBranchesInvalid = "MergeBranchesInvalid";

        [System.ComponentModel.Description("Репозитория задачи нет в реестре кода")]
        public const string RepositoryNotFound = "RepositoryNotFound";

        /// <summary>
        /// Both merge refusals state that nothing was pushed, so a retry starts from untouched
        /// remotes.
        /// </summary>
        [System.ComponentModel.Description("Ветка задачи не содержит базу — сначала подлив; ничего не запушено")]
        public const string MergeGate = "MergeGate";

        [System.ComponentModel.Description("Конфликты слияния ветки задачи — разрешить в ней и повторить; ничего не запушено")]
        public const string MergeConflict = "MergeConflict";

        /// <summary>
        /// The message says a person stopped the build on a task merge conflict and the attempt's
        /// branches were deleted.
        /// </summary>
        [System.ComponentModel.Description("Сборка прервана человеком при конфликте слияния задач — ветки попытки удалены")]
        public const string ReleaseConflictAborted = "ReleaseConflictAborted";

        [System.ComponentModel.Description("Строки релиза нет")]
        public const string ReleaseNotFound = "ReleaseNotFound";

        [System.ComponentModel.Description("Релиз не кандидат: уже собирается, собран или отклонён — новую сборку начинает новый кандидат")]
        public const string ReleaseNotCandidate = "ReleaseNotCandidate";

        /// <summary>
        /// The message asks for the first version to be set by hand, which the context carries as
        /// RequestedVersion.
        /// </summary>
        [System.ComponentModel.Description("У проекта нет успешного релиза — первую версию задайте вручную")]
        public const string VersionRequired = "VersionRequired";

        /// <summary>
        /// The message says a release with no tasks is built from a ready branch and none was
        /// given; the context marks such a release with an empty TaskIds array and takes the branch
        /// from RequestedBranch.
        /// </summary>
        [System.ComponentModel.Description("Релиз без задач собирается из готовой ветки — ветка не указана")]
        public const string ReleaseBranchMissing = "ReleaseBranchMissing";
    }
}
