/*
 * Shapes the data for an artifact lookup process. The input names a project, layer, category and
 * type name, with an optional issue. The context holds intermediate state such as the issue, the
 * project's layers, the base branch and model and code paths, along with the values that later
 * fill the result. The result reports layer, ref, commit, path, model and code. The error class
 * holds string codes, each tagged with a Description that explains it to the user.
 */
using System.ComponentModel;
using CRUD.Core.Contract;
using CRUD.Models.Issue;
using CRUD.Models.Layer;
using CRUD.Models.Project;
using SAL.Abstractions;
using SAL.Schema.Filters;
using ELTATIX.Common.Definitions.Stages.Definitions;
using ELTATIX.Common.Definitions.Process;

namespace ELTATIX.Sources.PROCESS;

public class HubLayersArtifactsGetInitObject
{
    public long ProjectId { get; set; }
    public string Layer { get; set; }
    public string Project { get; set; }
    public string Category { get; set; }
    public string TypeName { get; set; }
    /// <summary>
    /// Nullable, so a lookup may carry no issue at all.
    /// </summary>
    public long? IssueId { get; set; }
    public string Source { get; set; }
}

/// <summary>
/// Besides the lookup state, this repeats the result's Layer, Ref, Commit, Task, Model and Code
/// members; the result's Path has no same-named member here.
/// </summary>
public class HubLayersArtifactsGetContext
{
    public IssueEntity Issue { get; set; }
    public long[] LayerIds { get; set; }
    public LayerEntity[] Layers { get; set; }
    public string BaseBranch { get; set; }
    public string ModelPath { get; set; }
    public string CodePath { get; set; }
    public string[] ScriptArgs { get; set; }
    public string Layer { get; set; }
    public string Ref { get; set; }
    public string Commit { get; set; }
    public bool Task { get; set; }
    public string Model { get; set; }
    public string Code { get; set; }
}

public class HubLayersArtifactsGetProcessResult
{
    public string Layer { get; set; }
    public string Ref { get; set; }
    public string Commit { get; set; }
    public bool Task { get; set; }
    public string Path { get; set; }
    public string Model { get; set; }
    public string Code { get; set; }
}

/// <summary>
/// Each constant's value equals its own name, so the code string and the identifier can be used
/// interchangeably.
/// </summary>
public class HubLayersArtifactsGetErrors
{
    [Description("Ключ не похож на ключ артефакта")]
    public const string KeyInvalid = "KeyInvalid";
    [Description("Задачи нет — удалена или ссылка устарела")]
    public const string TaskNotFound = "TaskNotFound";
    [Description("У проекта нет слоёв с репозиторием")]
    public const string LayerNotInProject = "LayerNotInProject";
    [Description("Слоя нет в реестре или у него нет репозитория")]
    public const string LayerNotFound = "LayerNotFound";
    [Description("Файла артефакта нет ни в одном слое — удалён, переименован или не закоммичен")]
    public const string ArtifactNotFound = "ArtifactNotFound";
}
