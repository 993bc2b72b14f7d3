/*
 * Reads every adapter repository in the registry and returns them as an array sorted by name. The
 * process takes no input: Start goes straight to RepositoriesGetAll, which runs the query, puts
 * the models in Context.Repositories and moves on to Success. Success then copies that array into
 * the result, so the context is the only channel between the query stage and the final stage.
 */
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
    /// Получение всех репозиториев из реестра
    /// </summary>
    [Process("Hub.Adapters.Repositories.GetAll")]
    public class HubAdaptersRepositoriesGetAll : BaseTypedProcess<HubAdaptersRepositoriesGetAllInitObject, HubAdaptersRepositoriesGetAllContext, HubAdaptersRepositoriesGetAllProcessResult>, IProcessScript
    {
        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="initObject">Входные данные</param>
        /// <param name="session">Сессия</param>
        public HubAdaptersRepositoriesGetAll(JToken initObject, JObject session)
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
            // Entry point: nothing needs checking because the input object carries no fields, so
            // control goes directly to the query.
            var start = new StartDefinition("Start")
            {
                GetNextStage = () => RepositoriesGetAll
            };

            return start;
        }

        /// <summary>
        /// Стадия ошибки процесса
        /// </summary>
        public EndDefinition Failed()
        {
            // Wraps whatever is held in Error in a failed result.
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
            // Reads Context.Repositories, which must be filled by RepositoriesGetAll before this
            // stage runs.
            var end = new EndDefinition("Success")
            {
                GetData = (stage) =>
                    SuccessResult(new HubAdaptersRepositoriesGetAllProcessResult
                    {
                        Repositories = Context.Repositories
                    })
            };

            return end;
        }

        /// <summary>
        /// Получаем репозитории
        /// </summary>
        public CRUDQuery<AdapterRepositoryEntity> RepositoriesGetAll()
        {
            // The request sets no filter, only an ascending sort on Name, so names "beta" and
            // "alpha" come back as alpha, then beta.
            var stage = new CRUDQuery<AdapterRepositoryEntity>("Получаем репозитории")
            {
                GetData = (stage) => new CRUDQueryRequest()
                {
                    OrderBy = new OrderBy { Name = "Name", Desc= false}
                },
                GetNextStage = (result) =>
                {
                    // Stores the query result as it is for Success to pass on; nothing here
                    // filters or reshapes it.
                    Context.Repositories = result.Models;
                    return Success;
                }
            };

            return stage;
        }

        #endregion
    }

    /// <summary>
    /// Входные данные
    /// </summary>
    public class HubAdaptersRepositoriesGetAllInitObject
    {
        //ничего не передаём
    }

    /// <summary>
    /// Процессный контекст
    /// </summary>
    public class HubAdaptersRepositoriesGetAllContext
    {
        /// <summary>
        /// Список репозиториев из реестра
        /// </summary>
        public AdapterRepositoryEntity[] Repositories { get; set; }
    }

    /// <summary>
    /// Выходные данные
    /// </summary>
    public class HubAdaptersRepositoriesGetAllProcessResult
    {
        /// <summary>
        /// Список репозиториев из реестра
        /// </summary>
        public AdapterRepositoryEntity[] Repositories { get; set; }
    }
}
