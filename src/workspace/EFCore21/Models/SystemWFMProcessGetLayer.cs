/*
 * Finds the layer and origin of a named WFM process artifact, as a staged process. Start leads to
 * ArtifactGet, which queries Artifact records by project, category and a type name built from
 * InitObject.ProcessName. The query result picks the next stage. No match or a query error ends in
 * Failed. Otherwise the chosen artifact is stored in Context.Artifact, and Success returns its
 * Layer and Origin.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;
using ELTATIX.Script.Helpers;
using SAL.Abstractions;
using CRUD.Models.Artifact;

namespace ELTATIX.Sources.PROCESS
{
    [Process("System.WFM.Process.GetLayer")]
    public class SystemWFMProcessGetLayer : BaseTypedProcess<SystemWFMProcessGetLayerInitObject, SystemWFMProcessGetLayerContext, SystemWFMProcessGetLayerProcessResult>, IProcessScript
    {
        public SystemWFMProcessGetLayer(JToken initObject, JObject session)
            : base(initObject, session)
        {
        }

        public override string Layer => "system";

        public StartDefinition Start()
        {
            var startDefinition = new StartDefinition("Start");
            // Start has a single successor, so every run begins with the artifact query.
            startDefinition.GetNextStage = () => ArtifactGet;
            return startDefinition;
        }

        public EndDefinition Failed()
        {
            var endDefinition = new EndDefinition("Failed");
            // Error is whatever was stored before this stage, such as the ProcessNotFound error
            // set in ArtifactGet.
            endDefinition.GetData = stage => FailedResult(Error);
            return endDefinition;
        }

        public EndDefinition Success()
        {
            var endDefinition = new EndDefinition("Success");
            // Success is reached only after ArtifactGet has set Context.Artifact, which is what
            // the null-forgiving accesses rely on.
            endDefinition.GetData = stage => SuccessResult(new SystemWFMProcessGetLayerProcessResult
            {
                Layer = Context.Artifact!.Layer,
                Origin = Context.Artifact!.Origin,
            });
            return endDefinition;
        }

        public CRUDDefinition ArtifactGet()
        {
            var crudDefinition = new CRUDDefinition("Получаем строки процесса", "Artifact", "QueryFilter");
            crudDefinition.GetData = stage => new { Filter = QB.Filter("And",
            [
                QB.Condition("string", "Project", "Equal", "WFM"),
                QB.Condition("string", "Category", "Equal", "PROCESS"),
                QB.Condition("string", "type_name", "Equal", InitObject!.ProcessName.Replace(".", "")),
            ]),
            ReturnProperties = new[]
            {
                "Origin",
                "Layer"
            } };
            crudDefinition.GetNextStage = () =>
            {
                // The Models entries carry only the Origin and Layer properties requested above.
                var result = Result["Models"]!.ToObject<ArtifactEntity[]>();
                if (result.Length == 0)
                {
                    Error = SALError.Create("ProcessNotFound", "Процесс '" + InitObject!.ProcessName + "' не найден среди артефактов WFM/PROCESS", null, null);
                    return Failed;
                }

                // When several artifacts match, one with Origin "draft" wins. Otherwise the first
                // returned is used, in whatever order the query gave.
                Context.Artifact = result.FirstOrDefault(r => r.Origin == "draft") ?? result.First();
                return Success;
            };
            // A failed query also ends in Failed, without setting Error here.
            crudDefinition.GetNextErrorStage = () => Failed;
            return crudDefinition;
        }
    }
}
