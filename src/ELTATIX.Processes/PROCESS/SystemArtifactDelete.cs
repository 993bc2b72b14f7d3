/*
 * Deletes an artifact by key through a fixed chain of stages. Start hands off to ArtifactDelete,
 * which sends the init object's Key to the "Dynamic.ArtifactDelete" command. On success, the
 * command's Result is kept in the context, and the Success end stage returns it as a JObject. On
 * error, the Failed end stage returns the process Error instead.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SAL.API;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;

namespace ELTATIX.Sources.PROCESS;

public class SystemArtifactDeleteInitObject
{
    public JObject Key { get; set; }
}

public class SystemArtifactDeleteContext
{
    public JToken Deleted { get; set; }
}

public class SystemArtifactDeleteProcessResult
{
}

[Process("System.Artifact.Delete")]
public class SystemArtifactDelete : BaseTypedProcess<SystemArtifactDeleteInitObject, SystemArtifactDeleteContext, SystemArtifactDeleteProcessResult>, IProcessScript
{
    public SystemArtifactDelete(JToken initObject, JObject session) : base(initObject, session) { }

    public override string Layer => "system";

    public StartDefinition Start() => new StartDefinition("Start") { GetNextStage = () => ArtifactDelete };

    public EndDefinition Failed() => new EndDefinition("Failed") { GetData = stage => FailedResult(Error) };

    public EndDefinition Success() =>
        new EndDefinition("Success") { GetData = stage => SuccessResult(Context.Deleted.ToObject<JObject>()) };

    public CommandDefinition ArtifactDelete() =>
        new CommandDefinition("Удаляем артефакт", "Dynamic.ArtifactDelete")
        {
            GetData = stage => new KeyData<JObject>(InitObject.Key),
            GetNextStage = () =>
            {
                // Result is stored as a raw token here, and the conversion to JObject happens only
                // later, when Success builds its data.
                Context.Deleted = Result;
                return Success;
            },
            GetNextErrorStage = () => Failed
        };
}
