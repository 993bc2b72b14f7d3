/*
 * Declares the data types for an adapter image update: the input fields, a context holding the
 * image and its repositories, a result carrying the image, and a set of error codes. Nothing here
 * runs process logic; these types only fix the shapes of the data.
 */
using System.ComponentModel;
using CRUD.Core.Contract;
using CRUD.Models;
using SAL.Abstractions;
using SAL.Schema;
using SAL.Schema.Filters;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;
using Newtonsoft;
using ProcessHandler.Core;
using CRUD.Models.AdapterImage;
using CRUD.Models.AdapterRepository;

namespace ELTATIX.Sources.PROCESS
{
  public class HubAdaptersImagesUpdateInitObject
  {
    public long Id { get; set; }
    public string Project { get; set; }
    public string VersionLine { get; set; }
    public string Kind { get; set; }
    public string CurrentVersion { get; set; }
    /// <summary>
    /// Repositories arrive here as strings, while the context holds them as AdapterRepositoryEntity
    /// objects.
    /// </summary>
    public string[] Repositories { get; set; }
    public string[] AdapterTypes { get; set; }
    public string Description { get; set; }
  }

  public class HubAdaptersImagesUpdateContext
  {
    public AdapterRepositoryEntity[] Repositories { get; set; }
    public AdapterImageEntity Image { get; set; }

    public HubAdaptersImagesUpdateContext()
    {
    }
  }

  public class HubAdaptersImagesUpdateProcessResult
  {
    public AdapterImageEntity Image { get; set; }

    public HubAdaptersImagesUpdateProcessResult()
    {
    }
  }

  public class HubAdaptersImagesUpdateErrors
  {
    /// <summary>
    /// Each code's string value equals its constant name, and its Description attribute carries the
    /// readable message.
    /// </summary>
    [Description("Образа нет — удалён или ссылка устарела")]
    public const string ImageNotFound = "ImageNotFound";
    [Description("У образа должен остаться хотя бы один репозиторий")]
    public const string RepositoriesRequired = "RepositoriesRequired";
    [Description("Репозитория нет в реестре кода")]
    public const string RepositoryNotFound = "RepositoryNotFound";
  }
}
