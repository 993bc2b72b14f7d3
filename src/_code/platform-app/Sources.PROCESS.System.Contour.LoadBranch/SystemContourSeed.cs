/*
 * Mirrors three registries of the platform database into the contour's artifacts: CRUD models,
 * front handler methods and back command handlers, in that order. For each registry, every row is
 * read, sorted by its key field and kept as a queue in Context. A transform stage takes the first
 * row off the queue, an artifact lookup skips rows the contour already has, and an upsert creates
 * the rest from the row without its Id. Mirrored and skipped counters are kept per registry. After
 * the last queue empties, they are written as a JSON summary into the environment value
 * Contour/Seed, by add or update. A failed upsert stops the whole run with SeedFailed.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages;
using ELTATIX.Common.Definitions.Stages.Definitions;
using ELTATIX.Script.Helpers;

namespace ELTATIX.Sources.PROCESS
{
    [Process("System.Contour.Seed")]
    public class SystemContourSeed
        : BaseTypedProcess<SystemContourSeedInitObject, SystemContourSeedContext, SystemContourSeedProcessResult>,
          IProcessScript
    {
        #region"ENGINE"

        public SystemContourSeed(JToken initObject, JObject session)
            : base(initObject, session)
        {
        }

        #endregion

        #region "PROCESS"

        public override string Layer
        {
            get { return "system"; }
        }
        public StartDefinition Start()
        {
            StartDefinition definition = new StartDefinition("Start");
            // The walk begins with the CRUD models; the method and command handler registries
            // follow only after the model queue is empty.
            definition.GetNextStage = () => CrudGetAll;
            return definition;
        }
        public EndDefinition Failed()
        {
            EndDefinition definition = new EndDefinition("Failed");
            // Reached from MirrorFailed, which sets a SeedFailed error, and from the error routes
            // of the registry reads, lookups, upserts and the env add or update.
            definition.GetData = stage =>
                                 {
                                     return FailedResult(Error);
                                 };
            return definition;
        }
        public EndDefinition Success()
        {
            EndDefinition definition = new EndDefinition("Success");

            // The result is the same summary object that SeedGet builds and SeedAdd or SeedUpdate
            // stores.
            definition.GetData = stage =>
                                 {
                                     return SuccessResult(Context.Seed);
                                 };
            return definition;
        }

        // Реестры платформы в базе контура (модели, методы, обработчики команд) —
        // зеркалим в артефакты контура: чего в контуре нет, то заводим, что есть — не трогаем

        public CRUDDefinition CrudGetAll()
        {
            // GetAll is sent with an empty request, so the whole model registry is read in one
            // call.
            CRUDDefinition definition = new CRUDDefinition("Читаем модели", "CRUDModel", "GetAll");

            definition.GetData = stage =>
                                 {
                                     return new { };
                                 };

            definition.GetNextStage = () =>
                                         {
                                             // Sorting by Name makes every run walk the models in
                                             // the same order; the sorted copy becomes the queue
                                             // that CrudNext drains.
                                             Context.CrudQueue = new JArray(((JArray)Result["Models"]).OrderBy(x => (string)x["Name"]));
                                             return CrudNext;
                                         };
            definition.GetNextErrorStage = () => Failed;
            return definition;
        }
        /// <summary>
        /// Loop head for the models: each visit takes one row, and both CrudArtifactGet and
        /// CrudMirror route back here after handling it.
        /// </summary>
        public TransformDefinition CrudNext()
        {
            TransformDefinition definition = new TransformDefinition("Следующая модель");

            definition.GetNextStage = () =>
                                         {
                                             // First of an empty JArray is null, so the null check
                                             // ends the model loop and moves on to FphGetAll.
                                             Context.CurrentCrud = (JObject)Context.CrudQueue.First;
                                             if (Context.CurrentCrud == null)
                                             {
                                                 return FphGetAll;
                                             }
                                             // Removing the row after reading it is what moves the
                                             // loop forward: a queue [A, B] is seen as A, then B,
                                             // then empty.
                                             Context.CrudQueue.First.Remove();
                                             return CrudArtifactGet;
                                         };
            return definition;
        }
        public CommandDefinition CrudArtifactGet()
        {
            // The artifact key is module CRUD, type MODEL and the model's Name; CrudMirror upserts
            // under the same key.
            CommandDefinition definition = new CommandDefinition("Модель в контуре", "Dynamic.Artifact.Get");
            definition.GetData = stage =>
                                 {
                                     return new
                                            {
                                                Artifact = new { Module = "CRUD", Type = "MODEL", Name = (string)Context.CurrentCrud["Name"] }
                                            };
                                 };

            definition.GetNextStage = () =>
                                         {
                                             // A found artifact is left as it is and only counted
                                             // as skipped, so this process does not overwrite
                                             // models the contour already has.
                                             if ((bool)Result["Found"])
                                             {
                                                 Context.CrudSkipped++;
                                                 return CrudNext;
                                             }
                                             return CrudMirror;
                                         };
            definition.GetNextErrorStage = () => Failed;
            return definition;
        }
        public CommandDefinition CrudMirror()
        {
            // SourceData is the registry row without its Id, so the contour gets the declaration
            // but not the platform database key.
            CommandDefinition definition = new CommandDefinition("Зеркалим модель", "Dynamic.Upsert");
            definition.GetData = stage =>
                                 {
                                     return new
                                            {
                                                Artifact = new { Module = "CRUD", Type = "MODEL", Name = (string)Context.CurrentCrud["Name"] },
                                                SourceData = Declaration(Context.CurrentCrud)
                                            };
                                 };

            definition.GetNextStage = () =>
                                         {
                                             // An upsert that reports Success false stops the
                                             // whole seed: the rows still queued are not handled
                                             // and no Contour/Seed summary is written. The error
                                             // path reads like CRUD/MODEL/Order.
                                             if ((bool)Result["Success"] == false)
                                             {
                                                 return MirrorFailed("CRUD/MODEL/" + Context.CurrentCrud["Name"]);
                                             }
                                             Context.CrudMirrored++;
                                             return CrudNext;
                                         };
            definition.GetNextErrorStage = () => Failed;
            return definition;
        }

        public CRUDDefinition FphGetAll()
        {
            // Same pattern as the model read, but the front handler registry is keyed by Method.
            CRUDDefinition definition = new CRUDDefinition("Читаем методы", "FrontProcessHandler", "GetAll");

            definition.GetData = stage =>
                                 {
                                     return new { };
                                 };

            definition.GetNextStage = () =>
                                         {
                                             Context.FphQueue = new JArray(((JArray)Result["Models"]).OrderBy(x => (string)x["Method"]));
                                             // Sorted by Method, so FphNext walks the methods in
                                             // the same order on every run.
                                             return FphNext;
                                         };
            definition.GetNextErrorStage = () => Failed;
            return definition;
        }
        public TransformDefinition FphNext()
        {
            TransformDefinition definition = new TransformDefinition("Следующий метод");

            definition.GetNextStage = () =>
                                         {
                                             // An empty method queue hands over to BphGetAll.
                                             Context.CurrentFph = (JObject)Context.FphQueue.First;
                                             if (Context.CurrentFph == null)
                                             {
                                                 return BphGetAll;
                                             }
                                             Context.FphQueue.First.Remove();
                                             return FphArtifactGet;
                                         };
            return definition;
        }
        public CommandDefinition FphArtifactGet()
        {
            CommandDefinition definition = new CommandDefinition("Метод в контуре", "Dynamic.Artifact.Get");
            definition.GetData = stage =>
                                 {
                                     // Methods are looked up under module FPH, type FRONT, named
                                     // by Method.
                                     return new
                                            {
                                                Artifact = new { Module = "FPH", Type = "FRONT", Name = (string)Context.CurrentFph["Method"] }
                                            };
                                 };

            definition.GetNextStage = () =>
                                         {
                                             // As with the models, a method already in the contour
                                             // is only counted in FphSkipped.
                                             if ((bool)Result["Found"])
                                             {
                                                 Context.FphSkipped++;
                                                 return FphNext;
                                             }
                                             return FphMirror;
                                         };
            definition.GetNextErrorStage = () => Failed;
            return definition;
        }
        public CommandDefinition FphMirror()
        {
            CommandDefinition definition = new CommandDefinition("Зеркалим метод", "Dynamic.Upsert");
            // The method row goes through Declaration as well, so it is sent without its Id.
            definition.GetData = stage =>
                                 {
                                     return new
                                            {
                                                Artifact = new { Module = "FPH", Type = "FRONT", Name = (string)Context.CurrentFph["Method"] },
                                                SourceData = Declaration(Context.CurrentFph)
                                            };
                                 };

            definition.GetNextStage = () =>
                                         {
                                             // A failed upsert stops the seed with a path of
                                             // FPH/FRONT/ followed by the method name.
                                             if ((bool)Result["Success"] == false)
                                             {
                                                 return MirrorFailed("FPH/FRONT/" + Context.CurrentFph["Method"]);
                                             }
                                             Context.FphMirrored++;
                                             return FphNext;
                                         };
            definition.GetNextErrorStage = () => Failed;
            return definition;
        }

        public CRUDDefinition BphGetAll()
        {
            // Back command handlers are read whole and sorted by CommandName, their key in the
            // artifact lookup and upsert.
            CRUDDefinition definition = new CRUDDefinition("Читаем обработчики команд", "BackProcessHandler", "GetAll");

            definition.GetData = stage =>
                                 {
                                     return new { };
                                 };

            definition.GetNextStage = () =>
                                         {
                                             Context.BphQueue = new JArray(((JArray)Result["Models"]).OrderBy(x => (string)x["CommandName"]));
                                             return BphNext;
                                         };
            definition.GetNextErrorStage = () => Failed;
            return definition;
        }
        public TransformDefinition BphNext()
        {
            TransformDefinition definition = new TransformDefinition("Следующий обработчик команды");

            definition.GetNextStage = () =>
                                         {
                                             // An empty command handler queue ends the registry
                                             // walk and moves on to SeedGet.
                                             Context.CurrentBph = (JObject)Context.BphQueue.First;
                                             if (Context.CurrentBph == null)
                                             {
                                                 return SeedGet;
                                             }
                                             Context.BphQueue.First.Remove();
                                             return BphArtifactGet;
                                         };
            return definition;
        }
        public CommandDefinition BphArtifactGet()
        {
            // Command handlers are looked up and mirrored under module BPH, type BACK, named by
            // CommandName.
            CommandDefinition definition = new CommandDefinition("Обработчик команды в контуре", "Dynamic.Artifact.Get");
            definition.GetData = stage =>
                                 {
                                     return new
                                            {
                                                Artifact = new { Module = "BPH", Type = "BACK", Name = (string)Context.CurrentBph["CommandName"] }
                                            };
                                 };

            definition.GetNextStage = () =>
                                         {
                                             if ((bool)Result["Found"])
                                             {
                                                 // A command handler already in the contour is only
                                                 // counted, never upserted by this process.
                                                 Context.BphSkipped++;
                                                 return BphNext;
                                             }
                                             return BphMirror;
                                         };
            definition.GetNextErrorStage = () => Failed;
            return definition;
        }
        public CommandDefinition BphMirror()
        {
            CommandDefinition definition = new CommandDefinition("Зеркалим обработчик команды", "Dynamic.Upsert");
            // The handler row is sent through Declaration, so it goes without its Id.
            definition.GetData = stage =>
                                 {
                                     return new
                                            {
                                                Artifact = new { Module = "BPH", Type = "BACK", Name = (string)Context.CurrentBph["CommandName"] },
                                                SourceData = Declaration(Context.CurrentBph)
                                            };
                                 };

            definition.GetNextStage = () =>
                                         {
                                             // The failure path here is BPH/BACK/ followed by the
                                             // command name.
                                             if ((bool)Result["Success"] == false)
                                             {
                                                 return MirrorFailed("BPH/BACK/" + Context.CurrentBph["CommandName"]);
                                             }
                                             Context.BphMirrored++;
                                             return BphNext;
                                         };
            definition.GetNextErrorStage = () => Failed;
            return definition;
        }

        // Итог засева — в env Contour/Seed, как Contour/LastSync у System.Contour.LoadBranch
        public CRUDDefinition SeedGet()
        {
            CRUDDefinition definition = new CRUDDefinition("Ищем env Contour/Seed", "EnvironmentValue", "QueryFilterSingle");

            definition.GetData = stage =>
                                 {
                                     // The summary is built in GetData, after all three loops, so
                                     // the counters are final; At is the UTC time in round-trip
                                     // 'o' format. Three mirrored and ten skipped models give Crud
                                     // {Mirrored: 3, Skipped: 10}.
                                     Context.Seed = new JObject
                                                    {
                                                        ["Crud"] = new JObject { ["Mirrored"] = Context.CrudMirrored, ["Skipped"] = Context.CrudSkipped },
                                                        ["Fph"]  = new JObject { ["Mirrored"] = Context.FphMirrored,  ["Skipped"] = Context.FphSkipped },
                                                        ["Bph"]  = new JObject { ["Mirrored"] = Context.BphMirrored,  ["Skipped"] = Context.BphSkipped },
                                                        ["At"]   = DateTime.UtcNow.ToString("o")
                                                    };
                                     // The lookup asks for the single env value with Group Contour
                                     // and Name Seed; the null check in GetNextStage covers the
                                     // case where no such record comes back.
                                     return new
                                            {
                                                Filter = QB.Filter("And",
                                                            QB.Condition("string",  "Group", "Equal", "Contour"),
                                                            QB.Condition("string",  "Name",  "Equal", "Seed")
                                                        ),
                                                Default = true
                                            };
                                 };

            definition.GetNextStage = () =>
                                         {
                                             var Model = Result["Model"];

                                             // A missing Model or a JSON null Model means there is
                                             // no record yet, so it is added; otherwise its Id is
                                             // kept for the update.
                                             if (Model == null || Model.Type == JTokenType.Null)
                                             {
                                                 return SeedAdd;
                                             }
                                             else
                                             {
                                                 Context.SeedId = (long)Model["Id"];
                                                 return SeedUpdate;
                                             }
                                         };
            return definition;
        }
        public CRUDDefinition SeedAdd()
        {
            CRUDDefinition definition = new CRUDDefinition("Создаём env Contour/Seed", "EnvironmentValue", "Add");

            definition.GetData = stage =>
                                 {
                                     // Value is the summary serialized as compact JSON text, not a
                                     // nested object.
                                     return new
                                            {
                                                Group = "Contour",
                                                Name  = "Seed",
                                                Value = Context.Seed.ToString(Newtonsoft.Json.Formatting.None)
                                            };
                                 };

            definition.GetNextStage = () =>
                                         {
                                             return Success;
                                         };
            definition.GetNextErrorStage = () => Failed;
            return definition;
        }
        public CRUDDefinition SeedUpdate()
        {
            CRUDDefinition definition = new CRUDDefinition("Обновляем env Contour/Seed", "EnvironmentValue", "Update");

            definition.GetData = stage =>
                                 {
                                     // The update sends the whole record under Model, with the Id
                                     // found by SeedGet and the new summary as Value.
                                     return new
                                            {
                                             Model = new
                                                     {
                                                        Id    = Context.SeedId,
                                                        Group = "Contour",
                                                        Name  = "Seed",
                                                        Value = Context.Seed.ToString(Newtonsoft.Json.Formatting.None)
                                                     }
                                            };
                                 };

            definition.GetNextStage = () =>
                                         {
                                             return Success;
                                         };
            definition.GetNextErrorStage = () => Failed;
            return definition;
        }

        #endregion

        #region Helpers

        // Объявление артефакта — строка реестра без её ключа в базе
        private static JObject Declaration(JObject row)
        {
            // The clone leaves the row in Context untouched; only the Id field is dropped, and
            // every other field goes to the contour as it is.
            var declaration = (JObject)row.DeepClone();
            declaration.Remove("Id");
            return declaration;
        }

        private Func<object> MirrorFailed(string path)
        {
            // The error code is SeedFailed, with the artifact path and the upsert's Errors joined
            // by '; ': path FPH/FRONT/X with errors a and b gives 'FPH/FRONT/X: a; b'. It returns
            // Failed so callers can return it as their next stage.
            Error = SALError.Create("SeedFailed", path + ": " + string.Join("; ", Result["Errors"].Select(e => (string)e)));
            return Failed;
        }

        /// <summary>
        /// The explicit IProcessScript members only forward to the base class context and session
        /// methods.
        /// </summary>
        JObject IProcessScript.GetContext()
        {
            return base.GetContext();
        }

        JObject IProcessScript.GetSession()
        {
            return base.GetSession();
        }

        void IProcessScript.Clear()
        {
            base.Clear();
        }

        void IProcessScript.SetContext(JObject context)
        {
            base.SetContext(context);
        }

        void IProcessScript.SetSession(JObject session)
        {
            base.SetSession(session);
        }

        #endregion
    }
}
