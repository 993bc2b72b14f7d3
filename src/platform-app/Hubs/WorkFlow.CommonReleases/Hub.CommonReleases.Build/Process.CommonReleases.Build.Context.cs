using Newtonsoft.Json.Linq;

namespace ELTATIX.Sources.PROCESS
{
    /// <summary>
    /// Single context for the whole build lifecycle: filled on init, handed to every step,
    /// persisted by the runner at every suspension point.
    /// </summary>
    public class HubCommonReleasesBuildContext
    {
        // props
        public CRUD.Models.Release.ReleaseEntity? Release { get; set; }
        /// <summary>
        /// ProjectId is a value type, so it reads 0 until init fills it. The runner persists the
        /// whole context at each suspension, so state kept here survives into later steps, while
        /// anything held outside the context does not.
        /// </summary>
        public long ProjectId { get; set; }

        /// <summary>
        /// Issue ids of the candidate; an empty array is a statement release (no tasks).
        /// </summary>
        public long[]? TaskIds { get; set; }
        public string? Notes { get; set; }

        /// <summary>Admin override: exact build branch when the version has none; null ⇒ rel/{version}.</summary>
        public string? RequestedBranch { get; set; }

        /// <summary>Admin-provided first-ever version, used when the project has no successful release yet.</summary>
        public string? RequestedVersion { get; set; }

        /// <summary>The only baseline: last 'done' release version (STD-063).</summary>
        public string? LastVersion { get; set; }

        /// <summary>Allocated by gate-12 (STD-063).</summary>
        public string? Version { get; set; }

        /// <summary>Business refusal code (see HubCommonReleasesBuildErrors); null ⇒ success.</summary>
        public string? RejectCode { get; set; }
        /// <summary>
        /// RejectMessage is read together with RejectCode. Success is decided only by RejectCode
        /// being null, never by this text.
        /// </summary>
        public string? RejectMessage { get; set; }
        /// <summary>
        /// Project is null until it is loaded. A missing project has its own refusal code,
        /// ProjectNotFound.
        /// </summary>
        public CRUD.Models.Project.ProjectEntity? Project { get; set; }

        /// <summary>Exact release branch (rel/x.y.z) or hotfix/*; falls back to rel/{version}. Never invent a branch name.</summary>
        public string? BuildBranch { get; set; }

        /// <summary>Commit every candidate branch is cut from — the last successful release tag (git log it); empty = historical baseline predates the tag practice ⇒ dev HEAD, legacy path unchanged.</summary>
        public string? TasksBase { get; set; }

        /// <summary>Issues of the candidate release.</summary>
        public CRUD.Models.Issue.IssueEntity[]? Tasks { get; set; }

        /// <summary>task branches still to pull and merge</summary>
        public Newtonsoft.Json.Linq.JArray? TaskQueue { get; set; }

        /// <summary>the task branch being merged (repository, branchName, issueId)</summary>
        public Newtonsoft.Json.Linq.JObject? CurrentTask { get; set; }

        /// <summary>the first merge conflict, reported to the initiator</summary>
        public Newtonsoft.Json.Linq.JObject? Conflict { get; set; }

        /// <summary>Core package {name,branch,prev,sha} of the assembled release; the single branch cut — Service + application + every module ride ONE release branch/version.</summary>
        public Newtonsoft.Json.Linq.JObject? Core { get; set; }

        /// <summary>name→commit map of the pre-merge candidate branches; carried to PermissionsAudit (migration-plan need only, STD-053 — never to a changelog).</summary>
        public Newtonsoft.Json.Linq.JObject? PrevCommits { get; set; }

        /// <summary>project layers that carry code (have an active repository), to pull each repository</summary>
        public long[]? LayerIds { get; set; }
        /// <summary>
        /// ProjectHasNoLayers is the refusal for a project that has no layer with a repository.
        /// </summary>
        public CRUD.Models.Layer.LayerEntity[]? Layers { get; set; }

        /// <summary>names of the layers that ship a changelog;
        /// the DynamicArtifacts step assembles exactly this list — single source of truth</summary>
        public string[]? DynamicLayers { get; set; }

        /// <summary>full dynamic layer names — one Dynamic changelog root per name; DynamicLayers keeps the stripped suffixes</summary>
        public string[]? DynamicNames { get; set; }

        /// <summary>per-layer {layer, artifacts[{name, changes[], spentTimes[]}]} for the changelog</summary>
        public Newtonsoft.Json.Linq.JArray? DynamicArtifacts { get; set; }

        /// <summary>layer/artifact being assembled</summary>
        public Newtonsoft.Json.Linq.JToken? CurrentArtifact { get; set; }

        /// <summary>release notes violations, handed to the changelog records as reviewed violations</summary>
        public Newtonsoft.Json.Linq.JArray? Violations { get; set; }

        // process
        public long ReleaseId { get; set; }
        /// <summary>
        /// OperationId is reported in the terminal result alongside ReleaseId, Version, Package and
        /// LogName.
        /// </summary>
        public long OperationId { get; set; }

        /// <summary>System.Log record id (set by the Log step).</summary>
        public string? LogName { get; set; }

        /// <summary>Git.Job record id of the current assembly step (set by CallBuild step).</summary>
        public string? JobName { get; set; }

        // file transfer
        /// <summary>element paths to pull: clean repositories by path, dirty ones — files assembled from the release tasks</summary>
        public string[]? BaseArgs { get; set; }

        /// <summary>pre-release snapshot of each layer repo's branch HEAD (from the pull-all step)</summary>
        public Newtonsoft.Json.Linq.JObject? LayerCommits { get; set; }

        /// <summary>files changed since the released version, grouped by repository/path (built by the PullChangelogs step)</summary>
        public Newtonsoft.Json.Linq.JArray? Changes { get; set; }

        /// <summary>per-artifact change details (author, date, message), one entry per artifact,
        /// git commits merged with the Issue entity's work log (built by the PullChangelogs step)</summary>
        public Newtonsoft.Json.Linq.JArray? ArtifactChanges { get; set; }

        /// <summary>the previously released version; changes in [PrevVersion, Version) build the changelog</summary>
        public string? PrevVersion { get; set; }

        // assemble migration
        /// <summary>migration list of the release, rendered by PermissionsAudit into the final order of the unified migrations module (STD-053).</summary>
        public Newtonsoft.Json.Linq.JObject? MigrationsPlan { get; set; }

        // build
        /// <summary>Enabled adapter images of the project: every enabled adapter takes part —
        /// rebuilt by the release or carried at its current version.</summary>
        public CRUD.Models.AdapterImage.AdapterImageEntity[]? Adapters { get; set; }

        /// <summary>Ids of the project's code repositories (active repository link of its dynamic
        /// layers): their branch release work drives, never a customer adapter branch.</summary>
        public long[]? ProjectRepositoryIds { get; set; }

        /// <summary>Names of the project's code repositories — the same set as ProjectRepositoryIds, read
        /// from the local repository mirror.</summary>
        public string[]? ProjectRepositoryNames { get; set; }

        /// <summary>Released image identifier: the canonical sha256 docker id, or the readable tag
        /// ({registry.path}/{package}:{version}).</summary>
        public string? Package { get; set; }

        /// <summary>Repository names whose release branch is cut/pulled/pushed: every project code
        /// repository + every adapter repository of this release. Shared by every code-branch step.
        /// </summary>
        public string[]? CodeRepositories { get; set; }

        /// <summary>Remaining adapter queue to assemble (per-adapter cycle, start-at-current enumeration).</summary>
        public string[]? AdapterQueue { get; set; }
        /// <summary>
        /// CurrentAdapter is the adapter being assembled now, and AdapterQueue holds the ones still
        /// to go. A resumed run starts from this adapter rather than from the head of the cycle.
        /// Its new version then lands in AdapterVersions.
        /// </summary>
        public string? CurrentAdapter { get; set; }

        /// <summary>Adapter assembly result: adapter → new version (recorded into the image registry).</summary>
        public Newtonsoft.Json.Linq.JObject? AdapterVersions { get; set; }

        /// <summary>Final refs per repository releasing an adapter version (recorded on the image).</summary>
        public Newtonsoft.Json.Linq.JObject? AdapterRefs { get; set; }

        /// <summary>Code branches the build creates — name/repository/sha.</summary>
        public Newtonsoft.Json.Linq.JArray? CreatedBranches { get; set; } = new();
    }
}
