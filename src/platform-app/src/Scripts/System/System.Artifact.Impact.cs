/*
 * Checks a proposed change to one artifact, then checks each of its typed dependents against that
 * change. Start leads to ArtifactValidate, which sends the key and payload to Dynamic.Validate and
 * stores the compile flag, errors and detail parts in Context. If the artifact compiles,
 * DependentsGet fills Context.Queue with typed dependents and Context.Logical with logical ones.
 * DependentNext and DependentValidate then loop, taking one queued dependent at a time and adding
 * its outcome to Context.Typed, until Success returns everything gathered.
 */
using Newtonsoft.Json.Linq;

using System.Collections.Generic;

using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;
using ELTATIX.Script.Helpers;

namespace ELTATIX.Sources.PROCESS
{
    [Process("System.Artifact.Impact")]
    public class SystemArtifactImpact : BaseTypedProcess<SystemArtifactImpactInitObject, SystemArtifactImpactContext, SystemArtifactImpactProcessResult>, IProcessScript
    {
        public SystemArtifactImpact(JToken initObject, JObject session) : base(initObject, session)
        {
        }
        public override string Layer => "system";
        public StartDefinition Start()
        {
            var definition = new StartDefinition(nameof(Start));

            definition.GetNextStage = () => ArtifactValidate;

            return definition;
        }
        public EndDefinition Failed()
        {
            var definition = new EndDefinition(nameof(Failed));

            definition.GetData = (EndData stage) =>
            {
                return FailedResult(Error);
            };

            return definition;
        }
        public EndDefinition Success()
        {
            var definition = new EndDefinition(nameof(Success));

            definition.GetData = (EndData stage) =>
            {
                // Context.Logical is returned as DependentsGet loaded it, with no per-entry check,
                // beside the checked entries in Context.Typed.
                return SuccessResult((Context.Compiles, Context.Errors, Context.Migration, Context.CurrentInput, Context.Input, Context.Typed, Context.Logical));
            };

            return definition;
        }
        public TransformDefinition DependentNext()
        {
            var definition = new TransformDefinition("Следующий зависимый");

            definition.GetNextStage = () => {

                // The head is read before it is removed so that Current keeps it, and removing it
                // lets the next pass see the following entry. With a queue of A and B, the passes
                // give A, then B, then null, which ends at Success.
                Context.Current = Context.Queue.First;
                Context.Queue.First?.Remove();

                if (Context.Current is null)
                {
                    return Success;
                }
                else
                {
                    return DependentValidate;
                }
            };

            return definition;
        }
        public CommandDefinition DependentsGet()
        {
            var definition = new CommandDefinition("Получаем зависимых", "Dynamic.GetDependents");

            definition.GetData = (CommandData stage) =>
            {
                return (InitObject.Key, "All");
            };

            definition.GetNextStage = () => {

                var data = Result.ToObject<JObject>();

                // Typed dependents become the work queue, and Logical replaces the empty array set
                // in ArtifactValidate.
                Context.Queue = ArrayHelper.AsJArray(data["Typed"], false);
                Context.Logical = ArrayHelper.AsJArray(data["Logical"], false);

                return DependentNext;
            };

            return definition;
        }
        public CommandDefinition ArtifactValidate()
        {
            var definition = new CommandDefinition("Проверяем артефакт", "Dynamic.Validate");

            definition.GetData = (CommandData stage) =>
            {
                return (InitObject.Key, InitObject.Payload);
            };

            definition.GetNextStage = () => {

                var data = Result.ToObject<JObject>();

                Context.Compiles = (bool)data["Success"];
                Context.Errors = ArrayHelper.AsJArray(data["Errors"], false);
                Context.Migration = data["Details"]?["Migration"];
                Context.CurrentInput = data["Details"]?["CurrentInput"];
                Context.Input = data["Details"]?["Input"];

                // Both lists are reset here, so the Success result holds empty arrays when the
                // artifact does not compile and no dependents are checked.
                Context.Typed = new JArray();
                Context.Logical = new JArray();

                // A non-compiling artifact ends at Success rather than Failed, because its errors
                // are the result and its dependents are not checked.
                if (!Context.Compiles)
                {
                    return Success;
                }
                else
                {
                    return DependentsGet;
                }
            };

            // An error from the Dynamic.Validate command itself ends the run at Failed, which
            // returns the stored Error.
            definition.GetNextErrorStage = () => {
                return Failed;
            };

            return definition;
        }
        public CommandDefinition DependentValidate()
        {
            var definition = new CommandDefinition("Пробуем зависимого против изменения", "Dynamic.ValidateAgainst");

            definition.GetData = (CommandData stage) =>
            {
                // Each dependent is identified by its Project, Category and TypeName fields and is
                // validated against the same key and payload as the artifact.
                return ((Context.Current["Project"], Context.Current["Category"], Context.Current["TypeName"]), InitObject.Key, InitObject.Payload);
            };

            definition.GetNextStage = () => {

                var data = Result.ToObject<JObject>();

                // The copy gets this dependent's Success and Errors from the response, so
                // Context.Typed ends with one entry per dequeued dependent, in queue order.
                var type = Context.Current.DeepClone();

                type["Success"] = data["Success"];
                type["Errors"] = data["Errors"];

                Context.Typed.Add(type);

                return DependentNext;
            };

            return definition;
        }
    }
}
