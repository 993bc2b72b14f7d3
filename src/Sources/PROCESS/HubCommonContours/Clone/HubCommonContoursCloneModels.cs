using CRUD.Models.Contour;
using CRUD.Models.Project;
using CRUD.Models.Server;
using Newtonsoft.Json.Linq;

namespace ELTATIX.Sources.PROCESS
{
    /// <summary>
    /// Входные данные сценария клонирования контура-песочницы.
    /// Источник и назначение обязательны; остальное выводится из источника или берётся по умолчанию.
    /// </summary>
    public class HubCommonContoursCloneInitObject
    {
        /// <summary>Кого клонируем. Обязателен.</summary>
        public long SourceContourId { get; set; }

        /// <summary>Имя клона. Обязательно.</summary>
        public string Name { get; set; }

        /// <summary>Режим клона: dynamic или sealed. По умолчанию — как у источника.</summary>
        public string Mode { get; set; }

        /// <summary>Ветка для dynamic-клона. По умолчанию — ветка источника.</summary>
        public string Branch { get; set; }

        /// <summary>Версия для sealed-клона. По умолчанию — версия источника.</summary>
        public string Version { get; set; }

        /// <summary>Состояние данных: snapshot, fresh или none. По умолчанию — как у источника.</summary>
        public string Data { get; set; }

        /// <summary>Имена баз, которые клон именует по-своему: [{ "index": 0, "database": "7_8_osm_main" }, ...].
        /// Пусто или null — обычный клон.</summary>
        public JArray Databases { get; set; }

        /// <summary>Открытый ключ администратора нового контура — им закрывается пароль администратора.</summary>
        public string AdminPubKey { get; set; }

        /// <summary>Клонировать ли вместе с контуром хаб источника.</summary>
        public bool WithHub { get; set; }

        /// <summary>Модули источника, которые переходят в клон вместе с контуром.</summary>
        public string[] Modules { get; set; }
    }

    /// <summary>
    /// Контекст процесса клонирования. Заполняется шагами по ходу сценария.
    /// </summary>
    public class HubCommonContoursCloneContext
    {
        /// <summary>Контур-источник.</summary>
        public ContourEntity Source { get; set; }

        /// <summary>Сервер источника.</summary>
        public ServerEntity Server { get; set; }

        /// <summary>Проект источника; в нём же создаётся и контур-клон.</summary>
        public ProjectEntity Project { get; set; }

        /// <summary>Режим клона: dynamic или sealed.</summary>
        public string Mode { get; set; }

        /// <summary>Ветка клона для dynamic.</summary>
        public string Branch { get; set; }

        /// <summary>Версия клона для sealed.</summary>
        public string Version { get; set; }

        /// <summary>Состояние данных клона: snapshot, fresh или none.</summary>
        public string Domain { get; set; }

        /// <summary>Идентификатор клона на сервере.</summary>
        public long CloneContourId { get; set; }

        /// <summary>Имя снапшота, из которого клон раскатан.</summary>
        public string SnapshotName { get; set; }

        /// <summary>Имена баз нового контура — в порядке индексов своего шаблона. Пусто — обычный клон, переименований баз нет.</summary>
        public string[] Databases { get; set; }

        /// <summary>Идентификатор операции контура-источника.</summary>
        public long OperationId { get; set; }

        /// <summary>Пароль администратора в виде PGP-блоба, закрытого переданным открытым ключом.</summary>
        public string AdminPasswordBlob { get; set; }

        /// <summary>Хвост лога удалённого исполнителя.</summary>
        public string LogTail { get; set; }

        /// <summary>Путь лога удалённого исполнителя.</summary>
        public string LogFile { get; set; }

        /// <summary>Примечание о перевыпуске сертификата.</summary>
        public string CertNote { get; set; }
    }

    /// <summary>Выход процесса.</summary>
    public class HubCommonContoursCloneProcessResult
    {
        /// <summary>Идентификатор созданного контура-клона.</summary>
        public long ContourId { get; set; }

        /// <summary>Пароль администратора нового контура — PGP-блоб, закрытый переданным открытым ключом.</summary>
        public string AdminPasswordBlob { get; set; }

        /// <summary>Имя снапшота, из которого клон раскатан.</summary>
        public string SnapshotName { get; set; }

        public long OperationId { get; set; }
    }
}
