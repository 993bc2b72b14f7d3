/*
 * Adds an adapter repository to the registry only if no repository with the same name is already
 * there. Each stage method returns a definition whose GetNextStage hands back the next stage
 * method: Start leads to RepositoryGetByName, which goes to Failed when the name is taken and to
 * RepositoryAdd otherwise, and RepositoryAdd then goes to Success. Two values are shared between
 * stages: Error is set just before moving to Failed, and Context.Repository is set in
 * RepositoryAdd and read by Success.
 */
using System.ComponentModel;
using System.IO;
using Newtonsoft.Json.Linq;
using SAL.Schema.Filters;
using ELTATIX.Common.Definitions.Stages.Definitions;
using SAL.Abstractions;
using CRUD.Core;
using CRUD.Core.Contract;
using CRUD.Core.Definitions;
using CRUD.Models.AdapterRepository;
using SAL.Schema;
using ELTATIX.Script.Helpers;
using ELTATIX.Common;
using ELTATIX.Common.Definitions;
using ELTATIX.Common.Definitions.Process;

namespace ELTATIX.Sources.PROCESS
{
    /// <summary>
    /// Добавление репозитория в реестр
    /// </summary>
    [Process("Hub.Adapters.Repositories.Add")]
    public class HubAdaptersRepositoriesAdd : BaseTypedProcess<HubAdaptersRepositoriesAddInitObject, HubAdaptersRepositoriesAddContext, HubAdaptersRepositoriesAddProcessResult>, IProcessScript
    {
        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="initObject">Входные данные</param>
        /// <param name="session">Сессия</param>
        public HubAdaptersRepositoriesAdd(JToken initObject, JObject session)
            : base(initObject, session)
        {
        }

        /// <summary>
        /// Слой обрабатывающего сервера
        /// </summary>
        public override string Layer => "platform";

        #region Stages

        /// <summary>
        /// Начальная стадия процесса
        /// </summary>
        public StartDefinition Start()
        {
            // Entry point, with no data of its own: it always goes on to the name lookup, so the
            // duplicate check runs before any insert.
            var start = new StartDefinition("Start")
            {
                GetNextStage = () => RepositoryGetByName
            };

            return start;
        }

        /// <summary>
        /// Стадия ошибки процесса
        /// </summary>
        public EndDefinition Failed()
        {
            // Builds the failed result from Error, so whichever stage routes here must have set
            // Error first.
            var end = new EndDefinition("Failed")
            {
                GetData = (stage) =>
                    FailedResult(Error)
            };

            return end;
        }

        /// <summary>
        /// Стадия успешного завершения процесса
        /// </summary>
        public EndDefinition Success()
        {
            // Returns the stored record that RepositoryAdd put in Context.Repository, rather than
            // the input.
            var end = new EndDefinition("Success")
            {
                GetData = (stage) =>
                    SuccessResult(new HubAdaptersRepositoriesAddProcessResult
                    {
                        Repository = Context.Repository
                    })
            };

            return end;
        }

        /// <summary>
        /// Получаем репозиторий по имени
        /// </summary>
        public CRUDQuerySingle<AdapterRepositoryEntity> RepositoryGetByName()
        {
            // Looks up a single repository whose Name exactly equals the requested name, using an
            // And filter with one condition.
            var stage = new CRUDQuerySingle<AdapterRepositoryEntity>("Получаем репозиторий по имени")
            {
                GetData = (stage) => new CRUDQuerySingleRequest()
                {
                    Filter = (FilterNode)QB.Filter("And",
                        QB.Condition("string", "Name", "Equal", InitObject.Name)
                    ),
                    Default = true
                },
                GetNextStage = (result) =>
                {
                    // A model coming back means the name is already registered, so the insert is
                    // skipped.
                    if (result.Model != null)
                    {
                        // Sets the NameAlreadyExists code, with a message naming the repository,
                        // for Failed to report.
                        Error = SALError.Create(
                            HubAdaptersRepositoriesAddErrors.NameAlreadyExists,
                            errorMessage: $"Репозиторий «{InitObject.Name}» уже есть в реестре"
                        );
                        return Failed;
                    }
                    // Reached only when the lookup found no model, so the insert goes ahead.
                    return RepositoryAdd;
                }
            };

            return stage;
        }

        /// <summary>
        /// Добавляем репозиторий
        /// </summary>
        public CRUDAdd<AdapterRepositoryEntity> RepositoryAdd()
        {
            // Builds the new entity from the input; MainBranch falls back to "main" when it is
            // null, empty or only whitespace, so "  " becomes "main" while "develop" is kept.
            var stage = new CRUDAdd<AdapterRepositoryEntity>("Добавляем репозиторий")
            {
                GetData = (stage) => new AdapterRepositoryEntity()
                {
                    Name = InitObject.Name,
                    Repo = InitObject.Repo,
                    MainBranch = string.IsNullOrWhiteSpace(InitObject.MainBranch) ? "main" : InitObject.MainBranch,
                    Path = InitObject.Path,
                    Description = InitObject.Description
                },
                GetNextStage = (result) =>
                {
                    // Keeps the model returned by the add stage, not the entity that was built, so
                    // Success reports what was actually stored.
                    Context.Repository = result.Model;
                    return Success;
                }
            };

            return stage;
        }

        #endregion
    }
}
