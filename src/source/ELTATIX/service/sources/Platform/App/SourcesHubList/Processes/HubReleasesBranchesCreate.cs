using Newtonsoft.Json.Linq;
using System.ComponentModel;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;

namespace ELTATIX.Sources.PROCESS;

/// <summary>
/// Результат процесса: созданная ветка, её база и слои.
/// </summary>
public class HubReleasesBranchesCreateProcessResult {
    /// <summary>Имя ветки</summary>
    public string Name { get; set; }
    /// <summary>База ветки</summary>
    public string From { get; set; }
    /// <summary>Слои</summary>
    public JArray Layers { get; set; }
}

/// <summary>
/// Имена ошибок процесса и их текст для пользователя.
/// </summary>
public class HubReleasesBranchesCreateErrors {
    /// <summary>Проекта нет — удалён или ссылка устарела</summary>
    [Description("Проекта нет — удалён или ссылка устарела")]
    public const string ProjectNotFound = nameof(ProjectNotFound);
    /// <summary>Имя ветки не прошло формат платформы</summary>
    [Description("Платформа режет только ветки rel/{ver} и hotfix/*")]
    public const string BranchNameInvalid = nameof(BranchNameInvalid);
    /// <summary>База ветки вне master/dev</summary>
    [Description("Ветка режется только от dev или master")]
    public const string BranchBaseInvalid = nameof(BranchBaseInvalid);
    /// <summary>У проекта нет слоёв с репозиторием</summary>
    [Description("У проекта нет слоёв с репозиторием")]
    public const string ProjectHasNoLayers = nameof(ProjectHasNoLayers);
}

/// <summary>
/// Создание ветки релиза: вызов общего процесса и возврат ветки, её базы и слоёв.
/// </summary>
[Process("Hub.Releases.Branches.Create")]
public class HubReleasesBranchesCreate : BaseTypedProcess<HubReleasesBranchesCreateInitObject, HubReleasesBranchesCreateContext, HubReleasesBranchesCreateProcessResult>, IProcessScript {

    /// <param name="initObject">InitObject</param>
    /// <param name="session">Session</param>
    public HubReleasesBranchesCreate(JToken initObject, JObject session) : base(initObject, session) { }

    public override string Layer => "platform";

    /// <summary>
    /// Стартовая нода с переходом на _commonCall_
    /// </summary>
    /// <returns></returns>
    public StartDefinition Start() {
        return new StartDefinition("Start") {
            GetNextStage = () => () => this.CommonCall()
        };
    }

    /// <summary>
    /// Ошибка процесса
    /// </summary>
    /// <returns></returns>
    public EndDefinition Failed() {
        // This reports the error left in this.Error by the failing stage.
        return new EndDefinition("Failed") {
            GetData = stage => this.FailedResult(this.Error)
        };
    }

    /// <summary>
    /// Нода успешного завершения процесса
    /// </summary>
    /// <returns></returns>
    public EndDefinition Success() {
        // This is valid only after CommonCall has filled Context. Reached earlier, all three
        // fields would be null.
        return new EndDefinition("Success") {
            GetData = stage => this.SuccessResult(new HubReleasesBranchesCreateProcessResult() {
                Name = this.Context.Name,
                From = this.Context.From,
                Layers = this.Context.Layers
            })
        };
    }

    /// <summary>
    /// All checks and branch creation happen in the common subprocess. This process passes project
    /// id, name and base through unchanged and adds no validation of its own.
    /// </summary>
    public SubDefinition<HubCommonReleasesBranchesCreateInitObject, HubCommonReleasesBranchesCreateProcessResult> CommonCall() {
        // A failed subprocess goes to Failed without touching Context.
        return new SubDefinition<HubCommonReleasesBranchesCreateInitObject, HubCommonReleasesBranchesCreateProcessResult>("Режем ветку релиза") {
            GetData = (SubData stage) => new HubCommonReleasesBranchesCreateInitObject() {
                ProjectId = this.InitObject.ProjectId,
                Name = this.InitObject.Name,
                From = this.InitObject.From
            },
            GetNextStage = (HubCommonReleasesBranchesCreateProcessResult result) => {
                // The subprocess result is copied into Context because Success reads only Context.
                // The returned name and base are kept, not the requested ones.
                this.Context.Name = result.Name;
                this.Context.From = result.From;
                this.Context.Layers = result.Layers;
                return () => this.Success();
            },
            GetNextErrorStage = () => () => this.Failed()
        };
    }


    #region IProcessScript Members

    /// <summary>
    /// These explicit IProcessScript members only forward to the base class.
    /// </summary>
    JObject IProcessScript.GetContext() {
        return base.GetContext();
    }

    JObject IProcessScript.GetSession() {
        return base.GetSession();
    }

    void IProcessScript.Clear() {
        base.Clear();
    }

    void IProcessScript.SetResult(StageResult result) {
        base.SetResult(result);
    }

    void IProcessScript.SetContext(JObject context) {
        base.SetContext(context);
    }

    void IProcessScript.SetSession(JObject session) {
        base.SetSession(session);
    }
    #endregion
}
