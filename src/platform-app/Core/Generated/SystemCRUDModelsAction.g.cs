#pragma warning disable CS1591
#pragma warning disable CS8632

using ELTATIX.Script.Helpers;

namespace ELTATIX.Sources.PROCESS;

[ELTATIX.Common.Definitions.Process.Process("System.CRUD.Models.Action")]
public class SystemCRUDModelsAction : ELTATIX.Common.Definitions.Process.BaseTypedProcess<SystemCRUDModelsActionInitObject, SystemCRUDModelsActionContext, SystemCRUDModelsActionProcessResult>, ELTATIX.Common.Definitions.Process.IProcessScript
{
    public SystemCRUDModelsAction(Newtonsoft.Json.Linq.JToken initObject, Newtonsoft.Json.Linq.JObject session) : base(initObject, session)
    {
    }

    public override string Layer => "system";

    public ELTATIX.Common.Definitions.Stages.Definitions.StartDefinition Start()
    {
        var stage = new ELTATIX.Common.Definitions.Stages.Definitions.StartDefinition("Start");

        stage.GetNextStage = () => CRUD;

        return stage;
    }

    public ELTATIX.Common.Definitions.Stages.Definitions.EndDefinition Failed()
    {
        var stage = new ELTATIX.Common.Definitions.Stages.Definitions.EndDefinition("Failed");

        stage.GetData = (stage) => FailedResult(Error);

        return stage;
    }

    public ELTATIX.Common.Definitions.Stages.Definitions.EndDefinition Success()
    {
        var stage = new ELTATIX.Common.Definitions.Stages.Definitions.EndDefinition("Success");

        stage.GetData = (stage) => SuccessResult(Context.Result.As<SystemCRUDModelsActionProcessResult>());

        return stage;
    }

    public ELTATIX.Common.Definitions.Stages.Definitions.CRUDDefinition CRUD()
    {
        var stage = new ELTATIX.Common.Definitions.Stages.Definitions.CRUDDefinition("Действие над моделью");

        stage.GetData = (stage) =>
        {
            stage.Model = InitObject.Model;
            stage.Action = InitObject.Action;
            stage.NullHandling = InitObject.NullHandling ?? false;
            return InitObject.Data ?? new Newtonsoft.Json.Linq.JObject();
        };

        stage.GetNextStage = () =>
        {
            Context.Result = (Newtonsoft.Json.Linq.JObject)Result;
            return Success;
        };

        stage.GetNextErrorStage = () =>
        {
            return Failed;
        };

        return stage;
    }

    Newtonsoft.Json.Linq.JObject ELTATIX.Common.Definitions.Process.IProcessScript.GetContext()
    {
        return GetContext();
    }

    Newtonsoft.Json.Linq.JObject ELTATIX.Common.Definitions.Process.IProcessScript.GetSession()
    {
        return GetSession();
    }

    void ELTATIX.Common.Definitions.Process.IProcessScript.Clear()
    {
        Clear();
    }

    void ELTATIX.Common.Definitions.Process.IProcessScript.SetResult(ELTATIX.Common.Definitions.Process.StageResult result)
    {
        SetResult(result);
    }

    void ELTATIX.Common.Definitions.Process.IProcessScript.SetContext(Newtonsoft.Json.Linq.JObject context)
    {
        SetContext(context);
    }

    void ELTATIX.Common.Definitions.Process.IProcessScript.SetSession(Newtonsoft.Json.Linq.JObject session)
    {
        SetSession(session);
    }
}
