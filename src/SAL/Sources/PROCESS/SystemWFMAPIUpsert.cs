using CRUD.Models.FrontProcessHandler;
using Newtonsoft.Json.Linq;
using System.ComponentModel;

namespace ELTATIX.Sources.PROCESS
{
    /// <summary>
    /// Результат WFMAPIUpsert.
    /// </summary>
    public class SystemWFMAPIUpsertProcessResult
    {
        /// <summary>
        /// None of these properties has an initializer, so anything the producer leaves unset is
        /// null, arrays included; check before enumerating.
        /// </summary>
        public FrontProcessHandlerEntity FrontHandler { get; set; }
        public string Catalog { get; set; }
        public string Permission { get; set; }
        /// <summary>
        /// Roles is a plain string array, unlike the JArray role lists below, so comparing or
        /// merging them needs a conversion first.
        /// </summary>
        public string[] Roles { get; set; }
        public JArray NewRoles { get; set; }
        public JArray RemoveRoles { get; set; }
        /// <summary>
        /// This type does not fix the item shape of Drafts or Warnings, so readers must inspect
        /// each token.
        /// </summary>
        public JArray Drafts { get; set; }
        public JArray Warnings { get; set; }
    }

    /// <summary>
    /// Коды отказов WFMAPIUpsert.
    /// </summary>
    public class SystemWFMAPIUpsertErrors
    {
        /// <summary>Метод не проходит правила PH-работника (каналы, путь).</summary>
        [Description("Метод не проходит правила PH-работника (каналы, путь)")]
        public const string MethodInvalid = "MethodInvalid";

        /// <summary>Каталога прав нет среди артефактов AUTH/CATALOG.</summary>
        [Description("Каталога прав нет среди артефактов AUTH/CATALOG")]
        public const string CatalogNotFound = "CatalogNotFound";

        /// <summary>Каталог прав принадлежит другому слою — право метода живёт в каталоге своего слоя.</summary>
        [Description("Каталог прав принадлежит другому слою — право метода живёт в каталоге своего слоя")]
        public const string CatalogForeignLayer = "CatalogForeignLayer";

        /// <summary>Каталог прав не сохранился — проверка артефакта отказала.</summary>
        [Description("Каталог прав не сохранился — проверка артефакта отказала")]
        public const string CatalogUpsertFailed = "CatalogUpsertFailed";

        /// <summary>Роль не сохранилась — проверка артефакта отказала.</summary>
        [Description("Роль не сохранилась — проверка артефакта отказала")]
        public const string RoleUpsertFailed = "RoleUpsertFailed";

        /// <summary>Процесса нет среди артефактов ELTATIX/PROCESS.</summary>
        [Description("Процесса нет среди артефактов ELTATIX/PROCESS")]
        public const string ProcessNotFound = "ProcessNotFound";
    }
}
