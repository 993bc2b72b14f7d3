/*
 * Applies a partial update to an adapter repository record, then reports the saved record or a
 * failure. Control runs from Start to RepositoryUpdate, then to Success or Failed.
 * RepositoryUpdate builds a patch from the init object and stores the returned model in
 * Context.Repository, which Success returns. If the entity is not found, the error is rewritten as
 * RepositoryNotFound before going to Failed.
 */
using CRUD.Core.Contract;
using CRUD.Models.AdapterRepository;
using Newtonsoft.Json.Linq;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;

namespace ELTATIX.Sources.PROCESS
{
    /// <summary>
    /// Обновление репозитория образа — перепривязка исходников: ссылка, рабочая ветка,
    /// каталог репозитория, описание.
    /// </summary>
    [Process("Hub.Adapters.Repositories.Update")]
    public class HubAdaptersRepositoriesUpdate : BaseTypedProcess<HubAdaptersRepositoriesUpdateInitObject,
        HubAdaptersRepositoriesUpdateContext, HubAdaptersRepositoriesUpdateProcessResult>, IProcessScript
    {
        public HubAdaptersRepositoriesUpdate(JToken initObject, JObject session) : base(initObject, session)
        {
        }

        public override string Layer => "platform";

        public StartDefinition Start()
        {
            var start = new StartDefinition("Start")
            {
                GetNextStage = () => RepositoryUpdate
            };
            return start;
        }

        public EndDefinition Failed()
        {
            var end = new EndDefinition("Failed")
            {
                GetData = stage => FailedResult(Error)
            };
            return end;
        }

        public EndDefinition Success()
        {
            var end = new EndDefinition("Success")
            {
                GetData = stage => SuccessResult(new HubAdaptersRepositoriesUpdateProcessResult
                {
                    Repository = Context.Repository
                })
            };
            return end;
        }

        /// <summary>
        /// Пишет только переданные поля.
        /// </summary>
        public CRUDUpdate<AdapterRepositoryEntity> RepositoryUpdate()
        {
            var update = new CRUDUpdate<AdapterRepositoryEntity>("Пишем правку")
            {
                GetData = stage =>
                {
                    // The patch starts with only the Id, and each non-null field adds one Set. A
                    // null field is left out, so it cannot clear a stored value, but an empty
                    // string is not null and is written. For example, passing only Path gives a
                    // patch with a single Set.
                    var patch = CRUDPatch.Of<AdapterRepositoryEntity>(InitObject.Id);
                    if (InitObject.Repo != null)
                        patch = patch.Set(x => x.Repo, InitObject.Repo);
                    if (InitObject.MainBranch != null)
                        patch = patch.Set(x => x.MainBranch, InitObject.MainBranch);
                    if (InitObject.Path != null)
                        patch = patch.Set(x => x.Path, InitObject.Path);
                    if (InitObject.Description != null)
                        patch = patch.Set(x => x.Description, InitObject.Description);
                    return patch;
                },
                GetNextStage = result =>
                {
                    // Success reads Context.Repository, so it must be assigned here before moving
                    // on.
                    Context.Repository = result.Model;
                    return Success;
                },
                GetNextErrorStage = () =>
                {
                    // Only EntityNotFound is remapped. The replaced Error carries the requested
                    // Id, so Failed reports RepositoryNotFound.
                    if (Error.Code == "EntityNotFound")
                    {
                        Error = SAL.Abstractions.SALError.Create("RepositoryNotFound",
                            $"Репозитория #{InitObject.Id} нет");
                        return Failed;
                    }
                    // Any other error code returns null instead of a stage.
                    return null;
                }
            };
            return update;
        }
    }
}
