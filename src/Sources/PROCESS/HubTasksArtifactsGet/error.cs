/*
 * Defines error codes as string constants equal to their own names, each paired with a Russian
 * Description attribute.
 */
using System.ComponentModel;

namespace ELTATIX.Sources.PROCESS
{
    public class HubTasksArtifactsGetErrors
    {
        [Description("Задачи нет — удалена или ссылка устарела")]
        public const string TaskNotFound = nameof(TaskNotFound);

        [Description("Проекта нет — удалён или ссылка устарела")]
        public const string ProjectNotFound = nameof(ProjectNotFound);

    }
}
