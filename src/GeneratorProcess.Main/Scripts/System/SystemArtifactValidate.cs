/*
 * Runs a single Dynamic.Validate command with the caller's key and payload and returns the
 * command's result object unchanged as the success data. The flow is Start, then ArtifactValidate,
 * then Success; an error from the command sends the process to Failed instead. Context holds only
 * that result object between the validate stage and Success.
 */
using Newtonsoft.Json.Linq;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Script.Helpers;

namespace ELTATIX.Sources.PROCESS;

#region Context

public class SystemArtifactValidateInitObject
{
    public Newtonsoft.Json.Linq.JObject Key { get; set; }

    public Newtonsoft.Json.Linq.JObject Payload { get; set; }
}

public class SystemArtifactValidateContext
{
    /// <summary>
    /// Set by ArtifactValidate and passed as-is to SuccessResult; none of its fields are read here.
    /// </summary>
    public Newtonsoft.Json.Linq.JObject Outcome { get; set; }
}

public class SystemArtifactValidateProcessResult
{
}

#endregion

[ELTATIX.Common.Definitions.Process.Process("System.Artifact.Validate")]
public class SystemArtifactValidate : BaseTypedProcess<SystemArtifactValidateInitObject, SystemArtifactValidateContext, SystemArtifactValidateProcessResult>, IProcessScript
{
    public SystemArtifactValidate(Newtonsoft.Json.Linq.JToken initObject, Newtonsoft.Json.Linq.JObject session) : base(initObject, session)
    {
    }

    public override string Layer => "system";

    #region stages

    public ELTATIX.Common.Definitions.Stages.Definitions.StartDefinition Start()
    {
        var stage = new ELTATIX.Common.Definitions.Stages.Definitions.StartDefinition("Start");
        stage.GetNextStage = () => ArtifactValidate;
        return stage;
    }

    public ELTATIX.Common.Definitions.Stages.Definitions.EndDefinition Failed()
    {
        var stage = new ELTATIX.Common.Definitions.Stages.Definitions.EndDefinition("Failed");
        stage.GetData = item =>
        {
            return FailedResult(Error);
        };
        return stage;
    }

    public ELTATIX.Common.Definitions.Stages.Definitions.EndDefinition Success()
    {
        var stage = new ELTATIX.Common.Definitions.Stages.Definitions.EndDefinition("Success");
        stage.GetData = item =>
        {
            return SuccessResult(Context.Outcome);
        };
        return stage;
    }

    /// <summary>
    /// Валидация черновика типа
    /// </summary>
    public ELTATIX.Common.Definitions.Stages.Definitions.CommandDefinition ArtifactValidate()
    {
        var stage = new ELTATIX.Common.Definitions.Stages.Definitions.CommandDefinition("Проверяем артефакт", "Dynamic.Validate");
        stage.GetData = item =>
        {
            return new { Key = InitObject.Key, Payload = InitObject.Payload };
        };
        stage.GetNextStage = () =>
        {
            // The result's contents are not inspected, so whatever verdict it carries reaches the
            // caller through Success.
            Context.Outcome = Result.ToObject<Newtonsoft.Json.Linq.JObject>();
            return Success;
        };
        // Only a command error leads to Failed, whose data is built from the base class Error.
        stage.GetNextErrorStage = () =>
        {
            return Failed;
        };
        return stage;
    }

    #endregion

    #region script methods

    /// <summary>
    /// Explicit interface members delegate to the base class methods of the same names.
    /// </summary>
    Newtonsoft.Json.Linq.JObject IProcessScript.GetContext()
    {
        return GetContext();
    }

    Newtonsoft.Json.Linq.JObject IProcessScript.GetSession()
    {
        return GetSession();
    }

    void IProcessScript.Clear()
    {
        Clear();
    }

    void IProcessScript.SetResult(SAL.API.CommonCommandResult result)
    {
        SetResult(result);
    }

    void IProcessScript.SetContext(Newtonsoft.Json.Linq.JObject context)
    {
        SetContext(context);
    }

    void IProcessScript.SetSession(Newtonsoft.Json.Linq.JObject session)
    {
        SetSession(session);
    }

    #endregion
}
