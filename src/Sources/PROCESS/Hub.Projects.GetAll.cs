/*
 * Holds the data shapes for the process that gathers all projects. It takes no input, and its
 * context keeps arrays of projects, layers, servers and adapter repositories. The context also
 * holds the link entities that tie these to projects, plus the JSON View. Only the Projects JSON
 * array goes out as the result.
 */
using Newtonsoft.Json.Linq;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;
using System.ComponentModel.DataAnnotations;
using ELTATIX.Script.Helpers;
using CRUD.Models.Project;
using CRUD.Models.Layer;
using CRUD.Models.ProjectLayer;
using CRUD.Models.ProjectRepository;
using CRUD.Models.AdapterRepository;
using CRUD.Models.Server;
using CRUD.Models.ServerProject;
using CRUD.Core.Contract;
using Newtonsoft.Json;

namespace ELTATIX.Sources.PROCESS
{
	#region ==> Generated Code ==============================

	#region --> Structures ==================================
	#region --> Structure --> InitObject
	/// <summary>
	/// Входные данные процесса
	/// </summary>
	public class HubProjectsGetAllInitObject
	{
	}
	#endregion
	#region --> Structure --> Context
	/// <summary>
	/// Контекст процесса
	/// </summary>
	public class HubProjectsGetAllContext
	{
		/// <summary>
		/// The entity arrays are the loaded rows themselves; they only become output after they are
		/// combined into View.
		/// </summary>
		public ProjectEntity[] Projects { get; set; }
		public LayerEntity[] Layers { get; set; }
		/// <summary>
		/// The *Links arrays hold the join rows between projects and layers, servers or
		/// repositories, kept apart from the entities they connect.
		/// </summary>
		public ProjectLayerEntity[] LayerLinks { get; set; }
		public ServerEntity[] Servers { get; set; }
		public ServerProjectEntity[] ServerLinks { get; set; }
		public AdapterRepositoryEntity[] Repositories { get; set; }
		public ProjectRepositoryEntity[] RepositoryLinks { get; set; }
		/// <summary>
		/// View is the assembled JSON and is the shape that the result's Projects array carries.
		/// </summary>
		public JArray View { get; set; }
	}
	#endregion
	#region --> Structure --> ProcessResult
	/// <summary>
	/// Результат процесса
	/// </summary>
	public class HubProjectsGetAllProcessResult
	{
		/// <summary>
		/// Список проектов
		/// </summary>
		public JArray Projects { get; set; }
	}
	#endregion
	#endregion
	#endregion
}
