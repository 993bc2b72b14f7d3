/*
 * Implements the Hub.Layers.Add process, which creates a layer record only when no layer with the
 * requested name exists. Control runs from Start to LayerGetByName. That stage queries by exact
 * name and branches to Failed when a match is found, or to LayerAdd otherwise. LayerAdd inserts
 * the entity, stores its new Id in the context and moves to Success, which returns that Id. Error
 * and Context are the state the end stages read, so they must be set before routing to Failed or
 * Success.
 */
using ELTATIX.Common.Definitions.Stages.Definitions;
using CRUD.Core.Contract;
using CRUD.Models.Layer;
using SAL.Schema.Filters;
using ELTATIX.Common.Definitions.Process;
using static ELTATIX.Script.Helpers.QB;
namespace ELTATIX.Sources.PROCESS
{
    [Process("Hub.Layers.Add")]
    public class HubLayersAdd : BaseTypedProcess<HubLayersAddInitObject, HubLayersAddContext, HubLayersAddProcessResult>, IProcessScript
    {
        public HubLayersAdd(Newtonsoft.Json.Linq.JToken initObject, Newtonsoft.Json.Linq.JObject session) : base(initObject, session) { }

        /// <summary>
        /// Reports the process's own layer as "platform", regardless of which layer is being added.
        /// </summary>
        public override string Layer { get => "platform"; }

        public StartDefinition Start()
        {
            // Does no work of its own and always hands off to the name lookup.
            return new StartDefinition(nameof(this.Start))
            {
                GetNextStage = () => this.LayerGetByName,
            };
        }

        public EndDefinition Failed()
        {
            // Reads this.Error, which LayerGetByName sets just before routing here.
            return new EndDefinition(nameof(this.Failed))
            {
                GetData = _ => this.FailedResult(this.Error),
            };
        }

        public EndDefinition Success()
        {
            return new EndDefinition(nameof(this.Success))
            {
                GetData = _ => this.SuccessResult(new HubLayersAddProcessResult
                {
                    LayerId = this.Context.LayerId,
                }),
            };
        }

        public CRUDQuerySingle<LayerEntity> LayerGetByName()
        {
            return new CRUDQuerySingle<LayerEntity>("Получаем слой по имени")
            {
                GetData = _ => new CRUDQuerySingleRequest()
                {
                    Filter = (FilterNode)Filter("And",
                                        Condition("string", nameof(LayerEntity.Name), "Equal", InitObject.Name)
                                    ),
                    Default = true
                },
                GetNextStage = result =>
                {
                    // A non-null Model means the name is taken. For example, adding "core" while
                    // "core" exists ends in Failed with NameAlreadyExists.
                    if (result.Model != null)
                    {
                        this.Error = SAL.Abstractions.SALError.Create("NameAlreadyExists", $"Слой «{InitObject.Name}» уже существует");
                        return this.Failed;
                    }
                    else
                        return this.LayerAdd;
                },
            };
        }

        public CRUDAdd<LayerEntity> LayerAdd()
        {
            return new CRUDAdd<LayerEntity>("Добавляем слой")
            {
                GetData = _ => new LayerEntity
                {
                    Name = this.InitObject.Name,
                    Type = this.InitObject.Type,
                    Repo = this.InitObject.Repo,
                    Kind = this.InitObject.Kind ?? "all",
                    Description = this.InitObject.Description,
                },
                GetNextStage = result =>
                {
                    // The Id is kept in the context because Success builds its result from
                    // Context.LayerId, not from this stage's result.
                    this.Context.LayerId = result.Model.Id;
                    return this.Success;
                },
            };
        }
    }

}
