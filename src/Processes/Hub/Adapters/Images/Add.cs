using System.ComponentModel;
using System.Linq;
using CRUD.Core.Contract;
using CRUD.Models.AdapterImage;
using CRUD.Models.AdapterRepository;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using SAL.Schema.Filters;
using ELTATIX.Common.Definitions.Process;
using Stage = ELTATIX.Common.Definitions.Stages.Definitions;
using ELTATIX.Common.Definitions.Stages.Definitions;
using ELTATIX.Script.Helpers;

namespace ELTATIX.Sources.PROCESS
{
    /// <summary>
    /// Input for adding an image. Repositories must name at least one registry repository. A blank
    /// Kind or VersionLine is replaced with a default when the image is stored.
    /// </summary>
    public class HubAdaptersImagesAddInitObject
    {
        /// <summary>
        /// Уникальное имя образа среды
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Продукт, к которому относится образ
        /// </summary>
        public string Project { get; set; }
        /// <summary>
        /// Вид образа — docker или git (по умолчанию docker)
        /// </summary>
        public string Kind { get; set; }
        /// <summary>
        /// Текущая версия образа, как её вернул registry адаптер.
        /// Опорная точка для следующей сборки: если last_version_build пуст,
        /// introspection будет сравнивать кандидатов с этой версией
        /// </summary>
        public string CurrentVersion { get; set; }
        /// <summary>
        /// Линия версий: 1.0, 0.x.y, 0.1, 0.2 и т.д.
        /// </summary>
        public string VersionLine { get; set; }
        /// <summary>
        /// Имена репозиториев в реестре, из которых собирается образ
        /// </summary>
        public string[] Repositories { get; set; }
        /// <summary>
        /// Действия адаптера, которые допустимы для образа, например: build, test, check
        /// </summary>
        public string[] AdapterTypes { get; set; }
        /// <summary>
        /// Описание назначения образа — во что он упакован, чем он будет полезен назначившим
        /// </summary>
        public string Description { get; set; }
    }
    /// <summary>
    /// Carries data between stages. RepositoriesGet fills Repositories and ImageAdd fills Image.
    /// </summary>
    public class HubAdaptersImagesAddContext
    {
        /// <summary>
        /// Репозитории, найденные в реестре по именам из инициации
        /// </summary>
        public AdapterRepositoryEntity[] Repositories { get; set; }
        /// <summary>
        /// Созданный образ
        /// </summary>
        public AdapterImageEntity Image { get; set; }
    }
    public class HubAdaptersImagesAddProcessResult
    {
        /// <summary>
        /// Созданный образ
        /// </summary>
        public AdapterImageEntity Image { get; set; }
    }
    /// <summary>
    /// The stages pass these same strings as literals to SALError.Create, so a renamed constant
    /// must be renamed there as well.
    /// </summary>
    public class HubAdaptersImagesAddErrors
    {
        [Description("Образ с таким именем уже есть в реестре")]
        public const string NameAlreadyExists = "NameAlreadyExists";
        [Description("У образа не указаны репозитории, из которых он собирается")]
        public const string RepositoriesRequired = "RepositoriesRequired";
        [Description("Репозитория нет в реестре кода")]
        public const string RepositoryNotFound = "RepositoryNotFound";
    }
    /// <summary>
    /// Добавление образа среды в реестр образов
    /// </summary>
    [ELTATIX.Common.Definitions.Process.Process("Hub.Adapters.Images.Add")]
    public class HubAdaptersImagesAdd : BaseTypedProcess<HubAdaptersImagesAddInitObject, HubAdaptersImagesAddContext, HubAdaptersImagesAddProcessResult>, IProcessScript
    {
        public HubAdaptersImagesAdd(JToken initObject, JObject session)
            : base(initObject, session)
        {
        }

        public override string Layer => "platform";

        /// <summary>
        /// Стартовый этап.
        /// </summary>
        public Stage.StartDefinition Start()
        {
            // The stage order is Start, ImageGetByName, RepositoriesGet, PrepareData, ImageAdd,
            // Success. Any failed check jumps to Failed.
            var stage = new Stage.StartDefinition(
                name: "Start")
            {
                GetNextStage = () => ImageGetByName
            };

            return stage;
        }

        /// <summary>
        /// Этап отказа.
        /// </summary>
        public Stage.EndDefinition Failed()
        {
            // The result carries whatever Error the failing stage set, so every branch that
            // returns Failed must assign Error first.
            var stage = new Stage.EndDefinition(
                name: "Failed")
            {
                GetData = stage => FailedResult(Error)
            };

            return stage;
        }

        /// <summary>
        /// Этап выполнения.
        /// </summary>
        public Stage.EndDefinition Success()
        {
            var stage = new Stage.EndDefinition(
                name: "Success")
            {
                GetData = stage => SuccessResult(new HubAdaptersImagesAddProcessResult
                {
                    Image = Context.Image
                })
            };

            return stage;
        }

        /// <summary>
        /// Проверяем, что образа с таким именем ещё нет в реестре
        /// </summary>
        public Stage.CRUDQuerySingle<AdapterImageEntity> ImageGetByName()
        {
            // The name is matched exactly with Equal. When no image has this name, result.Model is
            // null.
            var stage = new Stage.CRUDQuerySingle<AdapterImageEntity>(
                name: "Получаем образ по имени")
            {
                GetData = stage => new CRUDQuerySingleRequest()
                {
                    Filter = (FilterNode)QB.Filter("And",
                        QB.Condition("string", "Name", "Equal", InitObject.Name)),
                    Default = true
                },
                GetNextStage = result =>
                {
                    // An existing image with this name stops the process before any repository
                    // lookup.
                    if (result.Model != null)
                    {
                        Error = SAL.Abstractions.SALError.Create(
                            "NameAlreadyExists",
                            $"Образ «{InitObject.Name}» уже есть в реестре");
                        return Failed;
                    }

                    return RepositoriesGet;
                }
            };

            return stage;
        }

        /// <summary>
        /// Получаем репозитории из реестра по именам из инициации
        /// </summary>
        public Stage.CRUDQuery<AdapterRepositoryEntity> RepositoriesGet()
        {
            // A null Repositories becomes an empty list so the filter can still be built. The
            // empty case is rejected later in PrepareData, not here.
            var stage = new Stage.CRUDQuery<AdapterRepositoryEntity>(
                name: "Получаем репозитории образа")
            {
                GetData = stage => new CRUDQueryRequest()
                {
                    Filter = (FilterNode)QB.Filter("And",
                        QB.Condition("string[]", "Name", "In", InitObject.Repositories ?? new string[] { }))
                },
                GetNextStage = result =>
                {
                    // The found models are kept so PrepareData can compare them against the
                    // requested names.
                    Context.Repositories = result.Models;
                    return PrepareData;
                }
            };

            return stage;
        }

        /// <summary>
        /// Проверяем репозитории образа — что все указанные есть в реестре
        /// </summary>
        public Stage.TransformDefinition PrepareData()
        {
            var stage = new Stage.TransformDefinition(
                name: "Проверяем репозитории")
            {
                GetNextStage = () =>
                {
                    // RepositoriesGet has already run with an empty list in this case, so the
                    // rejection happens here.
                    if (InitObject.Repositories == null || InitObject.Repositories.Length == 0)
                    {
                        Error = SAL.Abstractions.SALError.Create(
                            "RepositoriesRequired",
                            $"У образа {InitObject.Name} не указаны репозитории, из которых он собирается");
                        return Failed;
                    }

                    // Names are compared with ==, which is ordinal and case-sensitive. For
                    // example, a request for ["a", "b"] when the registry holds only "a" gives
                    // missed = ["b"]. A missing name listed twice is reported twice.
                    var missed = InitObject.Repositories
                        .Where(name => !Context.Repositories.Any(r => r.Name == name))
                        .ToArray();

                    // All missing names go into one error, not just the first.
                    if (missed.Length > 0)
                    {
                        Error = SAL.Abstractions.SALError.Create(
                            "RepositoryNotFound",
                            $"В реестре нет репозиториев: {string.Join(", ", missed)}");
                        return Failed;
                    }

                    return ImageAdd;
                }
            };

            return stage;
        }

        /// <summary>
        /// Добавляем образ в реестр
        /// </summary>
        public Stage.CRUDAdd<AdapterImageEntity> ImageAdd()
        {
            // A blank VersionLine becomes "1.0" and a blank Kind becomes "docker". Repositories
            // cannot be null here because PrepareData rejected that case. A null AdapterTypes
            // becomes an empty array. CurrentVersion and Description are stored as given and may
            // be null.
            var stage = new Stage.CRUDAdd<AdapterImageEntity>(
                name: "Добавляем образ")
            {
                GetData = stage => new AdapterImageEntity
                {
                    Name = InitObject.Name,
                    Project = InitObject.Project,
                    VersionLine = string.IsNullOrWhiteSpace(InitObject.VersionLine) ? "1.0" : InitObject.VersionLine,
                    Kind = string.IsNullOrWhiteSpace(InitObject.Kind) ? "docker" : InitObject.Kind,
                    CurrentVersion = InitObject.CurrentVersion,
                    Repositories = new JArray(InitObject.Repositories),
                    AdapterTypes = new JArray(InitObject.AdapterTypes ?? new string[] { }),
                    Description = InitObject.Description
                },
                GetNextStage = result =>
                {
                    // Success returns this stored model as the process result.
                    Context.Image = result.Model;
                    return Success;
                }
            };

            return stage;
        }
    }
}
