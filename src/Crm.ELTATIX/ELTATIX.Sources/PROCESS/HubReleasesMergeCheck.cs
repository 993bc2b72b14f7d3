/*
 * Data types for checking whether chosen tasks of a project can be merged. The input gives a
 * project id and task ids. The context gathers the loaded tasks, the project base, the layers and
 * their repositories, and the per-layer, per-task rows with an overall Ok flag.
 */
using System.Collections.Generic;
using CRUD.Models.AdapterRepository;
using CRUD.Models.Issue;
using CRUD.Models.Layer;
using ELTATIX.Sources.MODEL;

namespace ELTATIX.Sources.PROCESS
{
	/// <summary>Вход проверки: проект и выбранные задачи.</summary>
	public class HubReleasesMergeCheckInitObject
	{
		public long ProjectId { get; set; }

		public long[] Tasks { get; set; }
	}

	/// <summary>Контекст проверки: задачи, база проекта, слои, репозитории — и таблица слой×задача.</summary>
	public class HubReleasesMergeCheckContext
	{
		public IssueEntity[] Tasks { get; set; }

		public string Base { get; set; }

		public long[] LayerIds { get; set; }

		public LayerEntity[] Layers { get; set; }

		public string[] RepositoryNames { get; set; }

		public AdapterRepositoryEntity[] Repositories { get; set; }

		/// <summary>
		/// One row per layer and task pair in the check table.
		/// </summary>
		public List<MergeCheckRow> Rows { get; set; }

		public bool Ok { get; set; }
	}
}
