using ELTATIX.Common;
using CRUD.Models.Contour;
using Autofac;
using CRUD.Models.Project;
using CRUD.Models.Server;
using CRUD.Models.Layer;
using System.ComponentModel;

namespace ELTATIX.Sources.PROCESS
{
    /// <summary>
    /// Only InheritEnvFrom and Modules are declared nullable, and both fall back to the defaults
    /// described beside them.
    /// </summary>
    public class HubCommonContoursCreateInitObject {
        // ── НАМЕРЕНИЕ ──────────────────────────────────────────
        public long ContourId { get; set; }
        public string AdminPubKey { get; set; }
        // адрес своей замочной скважины (pub): наследует сертификаты мирового CA
        public string InheritCertsFrom { get; set; }
        public bool WithHub { get; set; }
        // адрес своей замочной скважины (pub), из которой тянется среда;
        // null — дефолтный шаблон CONTOUR_ENV_TEMPLATE
        public string? InheritEnvFrom { get; set; }
        // позиционные имена в формате module_name; пусто → дефолтная цепочка:
        // каркас (VpnServer, AdminGate, UserGate) + overlays WithHub/Files.
        // ОБЩИЙ default во всех путях: внутренний (calculate) и вход через hub-API
        public string[]? Modules { get; set; }
    }

    public class HubCommonContoursCreateContext {
        // ── КОНТЕКСТ БИРЖИ ─────────────────────────────────────
        public ContourEntity Contour { get; set; }
        public ServerEntity Server { get; set; }
        public ProjectEntity Project { get; set; }
        public long[] LayerIds { get; set; }
        public LayerEntity[] Layers { get; set; }
        public long OperationId { get; set; }
        public string LogName { get; set; }
        public string[] BirthArgs { get; set; }
        public string AdminPasswordBlob { get; set; }
        public string CatalogSummary { get; set; }
        // очередь модулей и текущий шаг — в контекст, без колхоза через параметры шага
        public string[] ModuleQueue { get; set; }
        public string CurrentModule { get; set; }
    }

    /// <summary>
    /// Field names match OperationId, AdminPasswordBlob and LogName in the context class.
    /// </summary>
    public class HubCommonContoursCreateProcessResult {
        public long OperationId { get; set; }
        public string AdminPasswordBlob { get; set; }
        public string LogName { get; set; }
    }

    /// <summary>
    /// Each code's value is its own identifier via nameof, so renaming a constant changes the
    /// string callers compare against. The readable message lives only in the Description
    /// attribute.
    /// </summary>
    public class HubCommonContoursCreateErrors {
        [Description("Рождение контура уже идёт — дождитесь операции")]
        public const string ContourBirthInFlight = nameof(ContourBirthInFlight);
        [Description("Контура нет — снесён или ссылка устарела")]
        public const string ContourNotFound = nameof(ContourNotFound);
    }
}
