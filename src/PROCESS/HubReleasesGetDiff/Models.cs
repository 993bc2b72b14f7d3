/*
 * Data shapes for comparing one file within one layer of a release. The init object names the
 * release, layer and path, the context holds the loaded release, repository, commit bounds and
 * before/after texts, and the result returns layer, path, commits and texts to the caller.
 */
using CRUD.Models.Release;

namespace ELTATIX.Sources.PROCESS;

public class HubReleasesGetDiffInitObject
{
    public long ReleaseId { get; set; }
    public string? Layer { get; set; }
    public string? Path { get; set; }
}

public class HubReleasesGetDiffContext
{
    public ReleaseEntity? Release { get; set; }
    public string? Repo { get; set; }
    public string? BaseCommit { get; set; }
    public string? HeadCommit { get; set; }
    public string? Before { get; set; }
    public string? After { get; set; }
}

public class HubReleasesGetDiffProcessResult
{
    public string? Layer { get; set; }
    public string? Path { get; set; }
    public string? BaseCommit { get; set; }
    public string? HeadCommit { get; set; }
    public string? Before { get; set; }
    public string? After { get; set; }
}

/// <summary>
/// Each error code is a string constant whose value equals its name, with a Russian human-readable
/// explanation in its Description attribute.
/// </summary>
public class HubReleasesGetDiffErrors
{
    [System.ComponentModel.Description("Релиза нет — удалён или ссылка устарела")]
    public const string ReleaseNotFound = "ReleaseNotFound";

    [System.ComponentModel.Description("У релиза нет состава изменений — собран до вкладки Changes")]
    public const string NoArtifactChanges = "NoArtifactChanges";

    [System.ComponentModel.Description("Слой в релизе не менялся")]
    public const string LayerNotChanged = "LayerNotChanged";

    [System.ComponentModel.Description("Файл не входит в изменения слоя релиза")]
    public const string PathNotInRelease = "PathNotInRelease";

    /// <summary>
    /// Raised when any of Repo, BaseCommit or HeadCommit is absent for the layer.
    /// </summary>
    [System.ComponentModel.Description("У слоя нет границ сравнения (Repo/BaseCommit/HeadCommit)")]
    public const string DiffBoundsMissing = "DiffBoundsMissing";
}
