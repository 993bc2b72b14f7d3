/*
 * Error codes as string constants, each equal to its own name, with the readable message kept in
 * the Russian Description attribute.
 */
namespace ELTATIX.Sources.PROCESS;

using ELTATIX.Common;

using System.ComponentModel;

public class HubCommonTasksBranchesCreateErrors
{
	[Description("Репозитория нет в реестре кода")]
	public const string RepositoryNotFound = "RepositoryNotFound";

	[Description("Задача зависит от задач, работа по которым не идёт")]
	public const string DependencyNotStarted = "DependencyNotStarted";

	[Description("Репозиторий не подключён к проекту задачи")]
	public const string RepositoryNotInProject = "RepositoryNotInProject";

	/// <summary>
	/// The message says unfinished dependencies sit in different branches, so the branch base is
	/// ambiguous.
	/// </summary>
	[Description("Незавершённые зависимости в разных ветках — основа ветки неоднозначна")]
	public const string DependsOnSeveral = "DependsOnSeveral";
}
