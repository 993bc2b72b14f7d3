/*
 * Applies an artifact through the Dynamic.Upsert command and, when the caller asks, recompiles
 * every dependent one at a time, keeping track of which rebuilt and which broke. Stages run Start,
 * ArtifactUpsert, then either Success directly or DependentsGet followed by a loop in which
 * DependentNext takes the head of Context.Queue and DependentRecompile records the result before
 * handing back to DependentNext. When the queue is empty the loop ends in Success, which merges
 * the Rebuilt and Broken lists into the upsert outcome. Context carries state between stages, and
 * only the upsert stage routes command errors to Failed.
 */
using Newtonsoft.Json.Linq;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Script.Helpers;

namespace ELTATIX.Sources.PROCESS;

#region Context

/// <summary>
/// Caller input: the artifact key, the payload to apply, and whether dependents are recompiled
/// afterwards.
/// </summary>
public class SystemArtifactUpsertInitObject
{
    public Newtonsoft.Json.Linq.JObject Key { get; set; }

    public Newtonsoft.Json.Linq.JObject Payload { get; set; }

    /// <summary>
    /// When false, the process ends right after the upsert and the outcome gets no Rebuilt or
    /// Broken entries.
    /// </summary>
    public bool RebuildDependents { get; set; }
}

public class SystemArtifactUpsertContext
{
    /// <summary>
    /// Raw result of Dynamic.Upsert; it is also the object returned on success, so the dependent
    /// lists are attached to it.
    /// </summary>
    public Newtonsoft.Json.Linq.JObject Outcome { get; set; }

    /// <summary>
    /// Dependents still waiting to be recompiled; it shrinks by one entry on each pass through
    /// DependentNext.
    /// </summary>
    public Newtonsoft.Json.Linq.JArray Queue { get; set; }

    public Newtonsoft.Json.Linq.JToken Current { get; set; }

    /// <summary>
    /// Stays null unless DependentsGet ran, and Success uses that to decide whether to add the
    /// dependent lists.
    /// </summary>
    public Newtonsoft.Json.Linq.JArray Rebuilt { get; set; }

    public Newtonsoft.Json.Linq.JArray Broken { get; set; }
}

public class SystemArtifactUpsertProcessResult
{
}

#endregion

[ELTATIX.Common.Definitions.Process.Process("System.Artifact.Upsert")]
public class SystemArtifactUpsert : BaseTypedProcess<SystemArtifactUpsertInitObject, SystemArtifactUpsertContext, SystemArtifactUpsertProcessResult>, IProcessScript
{
    public SystemArtifactUpsert(Newtonsoft.Json.Linq.JToken initObject, Newtonsoft.Json.Linq.JObject session) : base(initObject, session)
    {
    }

    public override string Layer => "system";

    #region stages

    public ELTATIX.Common.Definitions.Stages.Definitions.StartDefinition Start()
    {
        var stage = new ELTATIX.Common.Definitions.Stages.Definitions.StartDefinition("Start");
        stage.GetNextStage = () => ArtifactUpsert;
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
            // A null Rebuilt means the dependent branch was skipped, so the outcome is returned
            // exactly as the upsert produced it.
            if (Context.Rebuilt != null)
            {
                Context.Outcome["Rebuilt"] = Context.Rebuilt;
                Context.Outcome["Broken"] = Context.Broken;
            }
            return SuccessResult(Context.Outcome);
        };
        return stage;
    }

    public ELTATIX.Common.Definitions.Stages.Definitions.TransformDefinition DependentNext()
    {
        var stage = new ELTATIX.Common.Definitions.Stages.Definitions.TransformDefinition("Следующий зависимый");
        stage.GetNextStage = () =>
        {
            // Takes the first element and detaches it from the array; on an empty queue First is
            // null, the removal is skipped, and the loop ends in Success.
            Context.Current = Context.Queue.First;
            Context.Queue.First?.Remove();

            if (Context.Current == null) return Success;

            return DependentRecompile;
        };
        return stage;
    }

    public ELTATIX.Common.Definitions.Stages.Definitions.CommandDefinition DependentsGet()
    {
        var stage = new ELTATIX.Common.Definitions.Stages.Definitions.CommandDefinition("Получаем зависимых", "Dynamic.GetDependents");
        stage.GetData = item =>
        {
            // The same "Typed" name is read back from the command result in the next-stage
            // handler.
            return new { Key = InitObject.Key, Current = "Typed" };
        };

        stage.GetNextStage = () =>
        {
            var result = Result.ToObject<Newtonsoft.Json.Linq.JObject>();

            Context.Queue = result["Typed"].AsJArray();
            // Both lists are created here, so Success sees a non-null Rebuilt even when there are
            // no dependents, and the outcome then carries two empty arrays.
            Context.Rebuilt = new Newtonsoft.Json.Linq.JArray();
            Context.Broken = new Newtonsoft.Json.Linq.JArray();

            return DependentNext;
        };
        return stage;
    }

    /// <summary>
    /// Публикация черновика типа в системном слое
    /// </summary>
    public ELTATIX.Common.Definitions.Stages.Definitions.CommandDefinition ArtifactUpsert()
    {
        var stage = new ELTATIX.Common.Definitions.Stages.Definitions.CommandDefinition("Применяем артефакт", "Dynamic.Upsert");
        stage.GetData = item =>
        {
            return new { Key = InitObject.Key, Payload = InitObject.Payload };
        };
        stage.GetNextStage = () =>
        {
            Context.Outcome = Result.ToObject<Newtonsoft.Json.Linq.JObject>();

            // Dependents are only rebuilt when requested and when the upsert reported Success; for
            // example, RebuildDependents true with Success false goes straight to Success without
            // touching dependents.
            if (!InitObject.RebuildDependents || !(bool)Context.Outcome["Success"]) return Success;

            return DependentsGet;
        };
        stage.GetNextErrorStage = () =>
        {
            return Failed;
        };
        return stage;
    }

    public ELTATIX.Common.Definitions.Stages.Definitions.CommandDefinition DependentRecompile()
    {
        var stage = new ELTATIX.Common.Definitions.Stages.Definitions.CommandDefinition("Пересобираем зависимого", "Dynamic.Recompile");
        stage.GetData = item =>
        {
            // Only the three identifying fields are forwarded, so any other properties of a
            // dependent entry are not sent.
            return new { Key = new { Project = Context.Current["Project"], Category = Context.Current["Category"], TypeName = Context.Current["TypeName"] } };
        };

        stage.GetNextStage = () =>
        {
            var result = Result.ToObject<Newtonsoft.Json.Linq.JObject>();
            // Label used in the report, e.g. Project "Core" and TypeName "Order" give
            // "Core/Order"; Category is not part of it.
            var path = (string)Context.Current["Project"] + "/" + (string)Context.Current["TypeName"];

            if ((bool)result["Success"])
            {
                Context.Rebuilt.Add(path);
            }
            else
            {
                Context.Broken.Add(path);
            }

            // Returning to DependentNext after either outcome means a failed recompile does not
            // stop the remaining dependents.
            return DependentNext;
        };
        return stage;
    }

    #endregion

    #region script methods

    /// <summary>
    /// Explicit interface members forward to the base class methods of the same names.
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
