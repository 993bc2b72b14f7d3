/*
 * Creates or updates an event record by name and records its declaration in a catalog, as a chain
 * of stages where each stage's GetNextStage returns the next stage method. Start leads to
 * PrepareData, which builds Context.Declaration from the init object and an empty Context.Drafts.
 * CatalogValidate checks that declaration through the "Dynamic.Validate" command. EventFind then
 * chooses EventAdd when no event has the name, or EventUpdate when one does, and both continue to
 * CatalogUpsert. Either failing command sets Error and routes to Failed. The stages share state
 * only through Context, so PrepareData has to run before every later stage.
 */
using CRUD.Core.Contract;
using CRUD.Models.Event;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using SAL.Schema.Filters;
using System.Linq;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;
using ELTATIX.Script.Helpers;

namespace ELTATIX.Sources.PROCESS
{
    [Process("System.Event.Upsert")]
    public class SystemEventUpsert : BaseTypedProcess<SystemEventUpsertInitObject, SystemEventUpsertContext, SystemEventUpsertProcessResult>, IProcessScript
    {
        public SystemEventUpsert(JToken initObject, JObject session) : base(initObject, session) { }

        public override string Layer => "system";

        /// <summary>
        /// Entry stage; it always goes straight to PrepareData, so Declaration and Drafts are set
        /// before any stage reads them.
        /// </summary>
        public StartDefinition Start()
        {
            var __definition = new StartDefinition("Start");
            __definition.GetNextStage = () =>
            {
                return PrepareData;
            };

            return __definition;
        }

        public EndDefinition Failed()
        {
            var __definition = new EndDefinition("Failed");
            __definition.GetData = (stage) =>
            {
                // Error was set by CatalogValidate or CatalogUpsert, the only stages that route
                // here.
                return FailedResult(Error);
            };

            return __definition;
        }

        public EndDefinition Success()
        {
            var __definition = new EndDefinition("Success");
            __definition.GetData = (stage) =>
            {
                // Success is reached only from CatalogUpsert, so Drafts holds exactly one catalog
                // path here.
                return SuccessResult(new SystemEventUpsertProcessResult()
                {
                    Event = Context.Event,
                    Drafts = Context.Drafts
                });
            };

            return __definition;
        }

        public TransformDefinition PrepareData()
        {
            var __definition = new TransformDefinition("Подготовка данных");
            __definition.GetNextStage = () =>
            {
                // Drafts must exist before CatalogUpsert calls Add on it.
                Context.Drafts = new JArray();
                // The same five-field object is validated here and later written by CatalogUpsert,
                // so what gets written is exactly what was checked.
                Context.Declaration = JObject.FromObject(new
                {
                    InitObject.Name,
                    InitObject.Description,
                    InitObject.Exposure,
                    InitObject.Properties,
                    InitObject.Layer
                });

                return CatalogValidate;
            };

            return __definition;
        }

        public CommandDefinition CatalogValidate()
        {
            var __definition = new CommandDefinition("Проверяем объявление", "Dynamic.Validate");

            __definition.GetData = (stage) =>
            {
                // Path addresses the catalog entry by event name, e.g. Name "OrderCreated" gives
                // EVENT / CATALOG / "OrderCreated"; CatalogUpsert sends the same path.
                return new
                {
                    Path = new
                    {
                        Layer = "EVENT",
                        Related = "CATALOG",
                        See = InitObject.Name
                    },
                    Data = Context.Declaration
                };
            };

            __definition.GetNextStage = () =>
            {
                // Result is the command's response: a boolean Success and, on failure, an Errors
                // array of strings joined with "; ", e.g. ["a","b"] becomes "a; b".
                if (!(bool)Result["Success"])
                {
                    Error = SALError.Create("EventInvalid", string.Join("; ", ((JArray)Result["Errors"]).Select(e => (string)e)));
                    return Failed;
                }

                return EventFind;
            };

            return __definition;
        }

        public CRUDQuerySingle<EventEntity> EventFind()
        {
            var __definition = new CRUDQuerySingle<EventEntity>("Ищем событие");

            __definition.GetData = (stage) =>
            {
                // The filter is an And with a single Name equality, so the lookup matches on name
                // alone.
                return new CRUDQuerySingleRequest()
                {
                    Filter = (FilterNode)QB.Filter("And", new object[] {
                        QB.Condition("string", "Name", "Equal", InitObject.Name)
                    }),
                    Default = true
                };
            };

            __definition.GetNextStage = (result) =>
            {
                // A null model means no event has this name. Otherwise the found entity is kept so
                // EventUpdate can take its Id.
                if (result.Model == null)
                {
                    return EventAdd;
                }

                Context.Event = result.Model;
                return EventUpdate;
            };

            return __definition;
        }

        public CRUDAdd<EventEntity> EventAdd()
        {
            var __definition = new CRUDAdd<EventEntity>("Добавляем событие");

            __definition.GetData = (stage) =>
            {
                // The new entity copies all five init fields as given, nulls included, unlike the
                // selective patch in EventUpdate.
                return new EventEntity
                {
                    Name = InitObject.Name,
                    Description = InitObject.Description,
                    Exposure = InitObject.Exposure,
                    Properties = InitObject.Properties,
                    Layer = InitObject.Layer
                };
            };

            __definition.GetNextStage = (result) =>
            {
                Context.Event = result.Model;
                return CatalogUpsert;
            };

            return __definition;
        }

        public CommandDefinition CatalogUpsert()
        {
            var __definition = new CommandDefinition("Записываем событие в каталог", "Dynamic.Upsert");

            __definition.GetData = (stage) =>
            {
                return new
                {
                    Path = new
                    {
                        Layer = "EVENT",
                        Related = "CATALOG",
                        See = InitObject.Name
                    },
                    Data = Context.Declaration
                };
            };

            __definition.GetNextStage = () =>
            {
                if (!(bool)Result["Success"])
                {
                    Error = SALError.Create("EventUpsertFailed", string.Join("; ", ((JArray)Result["Errors"]).Select(e => (string)e)));
                    return Failed;
                }

                // The draft string repeats the Path sent in GetData, e.g.
                // "EVENT/CATALOG/OrderCreated".
                Context.Drafts.Add($"EVENT/CATALOG/{InitObject.Name}");
                return Success;
            };

            return __definition;
        }

        public CRUDUpdate<EventEntity> EventUpdate()
        {
            var __definition = new CRUDUpdate<EventEntity>("Обновляем событие");

            __definition.GetData = (stage) =>
            {
                // The patch targets the found event's Id and sets only fields that are non-null in
                // the init object, so omitted fields keep their stored values; Name is never
                // patched because it was the lookup key. An empty Properties array is still
                // non-null and replaces the stored one.
                var __patch = CRUDPatch.Of<EventEntity>(Context.Event.Id);

                if (InitObject.Description != null)
                {
                    __patch = __patch.Set(x => x.Description, InitObject.Description);
                }

                if (InitObject.Exposure != null)
                {
                    __patch = __patch.Set(x => x.Exposure, InitObject.Exposure);
                }

                if (InitObject.Properties != null)
                {
                    __patch = __patch.Set(x => x.Properties, InitObject.Properties);
                }

                if (InitObject.Layer != null)
                {
                    __patch = __patch.Set(x => x.Layer, InitObject.Layer);
                }

                return __patch;
            };

            __definition.GetNextStage = (result) =>
            {
                // Context.Event is replaced by the updated model, so Success returns the
                // post-update state.
                Context.Event = result.Model;
                return CatalogUpsert;
            };

            return __definition;
        }

    }
}
