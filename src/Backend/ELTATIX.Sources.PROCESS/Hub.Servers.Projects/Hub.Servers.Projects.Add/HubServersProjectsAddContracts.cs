/*
 * Input, context, result and error codes for the process that deploys a project on a server. The
 * caller supplies the server and project ids. The new link id is kept in ServerProjectId on the
 * context and returned as the result.
 */
using System.ComponentModel;

namespace ELTATIX.Sources.PROCESS
{
    // Процесс развертывания проекта на сервере.
    public class HubServersProjectsAddInitObject // Входные данные
    {
        public long ServerId { get; set; }
        public long ProjectId { get; set; }
    }

    public class HubServersProjectsAddContext
    {
        public long ServerProjectId { get; set; }
    }

    public class HubServersProjectsAddProcessResult
    {
        public long ServerProjectId { get; set;}
    }

    // Интентовые ошибки: контракт для UI.
    public class HubServersProjectsAddErrors
    {
        [Description("Сервера нет — удалён или ссылка устарела")]
        public const string ServerNotFound = "ServerNotFound";
        [Description("Проекта нет — удалён или ссылка устарела")]
        public const string ProjectNotFound = "ProjectNotFound";
        /// <summary>
        /// Returned when this project already has a link to this server.
        /// </summary>
        [Description("Проект уже развёрнут на сервере")]
        public const string LinkAlreadyExists = "LinkAlreadyExists";
    }
}
