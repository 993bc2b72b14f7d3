/*
 * Models for a server-add process. The init object carries a name, an address and a description.
 * The context and the result each hold the new server id, and one error code constant carries a
 * description.
 */
using System.ComponentModel;

namespace ELTATIX.Sources.PROCESS
{
    public class HubServersAddInitObject
    {
        /// <summary>Имя сервера.</summary>
        public string Name { get; set; }

        /// <summary>Адрес.</summary>
        public string Address { get; set; }

        /// <summary>Описание.</summary>
        public string Description { get; set; }
    }

    public class HubServersAddContext
    {
        public long ServerId { get; set; }
    }

    public class HubServersAddProcessResult
    {
        public long ServerId { get; set; }
    }

    public class HubServersAddErrors
    {
        [Description("Сервер с таким именем уже есть")]
        public const string NameAlreadyExists = "NameAlreadyExists";
    }
}
