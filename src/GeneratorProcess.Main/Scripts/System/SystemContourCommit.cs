/*
 * Commits a set of drafts identified by keys, together with a message, through the Dynamic.Commit
 * command. It then stamps the command's result with the current UTC time and returns it. Stages go
 * Start, CommitDrafts, then Success, or Failed when the command errors. Context.Commit is the only
 * state passed from the command stage to Success.
 */
using System;
using Newtonsoft.Json.Linq;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Script.Helpers;

namespace ELTATIX.Sources.PROCESS;

#region Context

public class SystemContourCommitInitObject
{
    /// <summary>
    /// Keys and Message are sent unchanged to the command, and nothing here checks for an empty or
    /// null list.
    /// </summary>
    public Newtonsoft.Json.Linq.JArray Keys { get; set; }

    public string Message { get; set; }
}

public class SystemContourCommitContext
{
    /// <summary>
    /// Command result plus the added At field, returned whole as the success data.
    /// </summary>
    public Newtonsoft.Json.Linq.JObject Commit { get; set; }
}

public class SystemContourCommitProcessResult
{
}

#endregion

[ELTATIX.Common.Definitions.Process.Process("System.Contour.Commit")]
public class SystemContourCommit : BaseTypedProcess<SystemContourCommitInitObject, SystemContourCommitContext, SystemContourCommitProcessResult>, IProcessScript
{
    public SystemContourCommit(Newtonsoft.Json.Linq.JToken initObject, Newtonsoft.Json.Linq.JObject session) : base(initObject, session)
    {
    }

    public override string Layer => "system";

    #region stages

    public ELTATIX.Common.Definitions.Stages.Definitions.StartDefinition Start()
    {
        var stage = new ELTATIX.Common.Definitions.Stages.Definitions.StartDefinition("Start");
        stage.GetNextStage = () => CommitDrafts;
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
            return SuccessResult(Context.Commit);
        };
        return stage;
    }

    /// <summary>
    /// Коммит черновиков в репозиторий
    /// </summary>
    public ELTATIX.Common.Definitions.Stages.Definitions.CommandDefinition CommitDrafts()
    {
        var stage = new ELTATIX.Common.Definitions.Stages.Definitions.CommandDefinition("Коммитим черновики в репозиторий", "Dynamic.Commit");
        stage.GetData = item =>
        {
            return new { Keys = InitObject.Keys, Message = InitObject.Message };
        };
        stage.GetNextStage = () =>
        {
            Context.Commit = Result.ToObject<Newtonsoft.Json.Linq.JObject>();
            // The "o" round-trip format gives an ISO 8601 string shaped
            // yyyy-MM-ddTHH:mm:ss.fffffffZ, with Z marking UTC; an At key already present in the
            // result is overwritten.
            Context.Commit["At"] = DateTime.UtcNow.ToString("o");

            return Success;
        };
        // Errors from Dynamic.Commit skip the timestamp and end in Failed.
        stage.GetNextErrorStage = () =>
        {
            return Failed;
        };
        return stage;
    }

    #endregion

    #region script methods

    /// <summary>
    /// Interface members pass straight through to the base class methods.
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
