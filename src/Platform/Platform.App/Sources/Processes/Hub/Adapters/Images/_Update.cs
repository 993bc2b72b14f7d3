/*
 * Updates a stored adapter image by applying only the fields supplied in InitObject. When a
 * repository list is supplied, the process first looks up those names in the registry, then checks
 * that the list is non-empty and that every name exists, and only then writes the patch. When no
 * list is supplied, it goes straight to the write. The lookup result is kept in
 * Context.Repositories for the check, and the written model is kept in Context.Image for the
 * success result. A missing image and failed repository checks end in Failed, carrying the error
 * in Error.
 */
using System.Linq;
using CRUD.Core.Contract;
using CRUD.Models.AdapterImage;
using CRUD.Models.AdapterRepository;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;
using Definitions = ELTATIX.Common.Definitions.Stages.Definitions;
using ELTATIX.Script.Helpers;

namespace ELTATIX.Sources.PROCESS
{
    /// <summary>
    /// Процесс обновления научной методики
    /// </summary>
    [Process("Hub.Adapters.Images.Update")]
    public class HubAdaptersImagesUpdate :
        BaseTypedProcess<
            HubAdaptersImagesUpdateInitObject,
            HubAdaptersImagesUpdateContext,
            HubAdaptersImagesUpdateProcessResult>,
        IProcessScript
    {
        public HubAdaptersImagesUpdate(Newtonsoft.Json.Linq.JToken initObject, Newtonsoft.Json.Linq.JObject session) : base(initObject, session)
        {
        }
        public override string Layer => "platform";

        #region Stage Definitions

        /// <summary>
        /// Стадия начала
        /// </summary>
        public Definitions.StartDefinition Start()
        {
            return new Definitions.StartDefinition("Start")
            {
                GetNextStage = () =>
                {
                    // A null list means repositories are left unchanged, so lookup and checks are
                    // skipped; an empty array is not null and takes the check path, where it is
                    // rejected.
                    if (InitObject.Repositories != null)
                        return RepositoriesGet;
                    return ImageUpdate;
                }
            };
        }



        /// <summary>
        /// Стадия завершение с ошибкой
        /// </summary>
        public Definitions.EndDefinition Failed()
        {
            // Reports whatever Error holds when this stage is reached, set either by PrepareData
            // or by ImageUpdate's error handler.
            return new Definitions.EndDefinition("Failed")
            {
                GetData = (stage) => FailedResult(Error)
            };
        }

        /// <summary>
        /// Стадия завершения с успехом
        /// </summary>
        public Definitions.EndDefinition Success()
        {
            // Context.Image is filled by ImageUpdate, the only stage that leads here.
            return new Definitions.EndDefinition("Success")
            {
                GetData = (stage) => SuccessResult<HubAdaptersImagesUpdateProcessResult>(new()
                {
                    Image = Context.Image,
                })
            };
        }

        /// <summary>
        /// Стадия обновления информации об образе
        /// </summary>
        public Definitions.CRUDUpdate<AdapterImageEntity> ImageUpdate()
        {
            return new Definitions.CRUDUpdate<AdapterImageEntity>("Пишем правку")
            {
                GetData = (stage) =>
                {
                    // The patch targets InitObject.Id and sets only non-null fields, so null means
                    // "keep as is" and no field can be cleared this way; e.g. with only
                    // Description given, the patch carries one change.
                    var patch = CRUDPatch.Of<AdapterImageEntity>(InitObject.Id);
                    if (InitObject.Project != null)
                        patch = patch.Set(x => x.Project, InitObject.Project);
                    if (InitObject.VersionLine != null)
                        patch = patch.Set(x => x.VersionLine, InitObject.VersionLine);
                    if (InitObject.Kind != null)
                        patch = patch.Set(x => x.Kind, InitObject.Kind);
                    if (InitObject.CurrentVersion != null)
                        patch = patch.Set(x => x.CurrentVersion, InitObject.CurrentVersion);
                    if (InitObject.Repositories != null)
                        patch = patch.Set(x => x.Repositories, new JArray(InitObject.Repositories));
                    if (InitObject.AdapterTypes != null)
                        patch = patch.Set(x => x.AdapterTypes, new JArray(InitObject.AdapterTypes));
                    if (InitObject.Description != null)
                        patch = patch.Set(x => x.Description, InitObject.Description);
                    return patch;
                },
                GetNextStage = (result) =>
                {
                    Context.Image = result.Model;

                    return Success;
                },
                GetNextErrorStage = () =>
                {
                    // Only EntityNotFound is turned into ImageNotFound; any other code returns
                    // default and keeps the error from the CRUD call.
                    if (Error.Code == "EntityNotFound")
                    {
                        Error = SALError.Create("ImageNotFound", $"Образа #{InitObject.Id} нет");
                        return Failed;
                    }
                    return default;
                }
            };
        }

        /// <summary>
        /// Стадия получения репозиториев образа
        /// </summary>
        public Definitions.CRUDQuery<AdapterRepositoryEntity> RepositoriesGet()
        {
            // Fetches registry entries whose Name is in the requested list; unknown names yield no
            // entry, so fewer models than names come back.
            return new Definitions.CRUDQuery<AdapterRepositoryEntity>("Получаем репозитории образа")
            {
                GetData = (stage) => new CRUD.Core.Contract.CRUDQueryRequest
                {
                    Filter = QB.Filter("And",
                        QB.Condition("string[]", "Name", "In", InitObject.Repositories)
                    ),
                },
                GetNextStage = (result) =>
                {
                    // Saved so PrepareData can compare requested names with what the registry
                    // returned.
                    Context.Repositories = result.Models;

                    return PrepareData;
                }
            };
        }

        /// <summary>
        /// Стадия проверки репозиториев образа
        /// </summary>
        public Definitions.TransformDefinition PrepareData()
        {
            return new Definitions.TransformDefinition("Проверяем репозитории")
            {
                GetNextStage = () =>
                {
                    // The query may already have run with no names, but an empty list is refused
                    // here before any write.
                    if (InitObject.Repositories.Length == 0)
                    {
                        Error = SALError.Create("RepositoriesRequired", "У образа должен остаться хотя бы один репозиторий");
                        return Failed;
                    }
                    // Requested names absent from the fetched models are collected by exact string
                    // equality; e.g. requested ["a","b"] with only "a" found gives the message
                    // listing "b".
                    if (InitObject.Repositories
                        .Where((name) => !Context.Repositories.Any(r=> r.Name == name)).ToArray() is var missingRepos
                        && missingRepos.Length > 0)
                    {
                        Error = SALError.Create("RepositoryNotFound", $"В реестре нет репозиториев: {string.Join(", ", missingRepos)}");
                        return Failed;
                    }

                    // The write happens only after both checks pass, so an invalid repository list
                    // never reaches the stored image.
                    return ImageUpdate;
                }
            };
        }

        #endregion
    }
}
