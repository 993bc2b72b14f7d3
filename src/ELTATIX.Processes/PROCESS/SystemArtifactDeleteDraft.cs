/*
 * Deletes a draft by key through a three-stage chain. Start moves straight to DraftDelete, which
 * passes the init object's Key to the "Dynamic.DeleteDraft" command. When the command succeeds,
 * its Result is converted to a JObject and kept as the context's Outcome, which the Success end
 * stage returns. When it fails, the Failed end stage returns the process Error instead.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SAL.API;
using ELTATIX.Common;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;

namespace ELTATIX.Sources.PROCESS;

public class SystemArtifactDeleteDraftInitObject
{
    public JObject Key { get; set; }
}

public class SystemArtifactDeleteDraftContext
{
    public JObject Outcome { get; set; }
}

public class SystemArtifactDeleteDraftProcessResult
{
}

[Process("System.Artifact.DeleteDraft")]
public class SystemArtifactDeleteDraft : BaseTypedProcess<SystemArtifactDeleteDraftInitObject, SystemArtifactDeleteDraftContext, SystemArtifactDeleteDraftProcessResult>, IProcessScript
{
    public SystemArtifactDeleteDraft(JToken initObject, JObject session) : base(initObject, session) { }

    public override string Layer => "system";

    public StartDefinition Start() => new StartDefinition("Start") { GetNextStage = () => DraftDelete };

    public EndDefinition Failed() => new EndDefinition("Failed") { GetData = stage => FailedResult(Error) };

    public EndDefinition Success() =>
        new EndDefinition("Success") { GetData = stage => SuccessResult(Context.Outcome) };

    public CommandDefinition DraftDelete() =>
        new CommandDefinition("Удаляем черновик", "Dynamic.DeleteDraft")
        {
            GetData = stage => new KeyData<JObject>(InitObject.Key),
            GetNextStage = () =>
            {
                // Converting here, before Success runs, lets Success return Outcome without
                // converting it again.
                Context.Outcome = Result.ToObject<JObject>();
                return Success;
            },
            GetNextErrorStage = () => Failed
        };
}
