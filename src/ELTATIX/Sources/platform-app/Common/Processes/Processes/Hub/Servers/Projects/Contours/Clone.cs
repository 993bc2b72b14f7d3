/*
 * Holds the data shapes for cloning a contour: the request, a working context, the result, and
 * string error codes whose Description texts give the reason shown for each failure. The context
 * and the result have the same four fields. Mode, Data and the branch/version pair are plain
 * strings, so their allowed values are stated only in the trailing comments and the matching error
 * codes.
 */
using System;
using System.ComponentModel;
using Newtonsoft.Json.Linq;

namespace ELTATIX.Sources.PROCESS
{
    // Клон контура.
    public class HubServersProjectsContoursCloneInitObject
    {
        public long SourceContourId { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Must be "dynamic" or "sealed" (ModeInvalid); BranchRequired and VersionRequired tie each
        /// mode to its own field, so dynamic uses Branch and sealed uses Version.
        /// </summary>
        public string Mode { get; set; }        // dynamic | sealed
        public string Branch { get; set; }      // dynamic
        public string Version { get; set; }     // sealed
        /// <summary>
        /// Must be snapshot, fresh or none; any other value maps to DataInvalid.
        /// </summary>
        public string Data { get; set; }        // snapshot | fresh | none
        public JArray Databases { get; set; }
        /// <summary>
        /// Required per AdminPubKeyRequired; the context and result return AdminPasswordBlob rather
        /// than a plain password.
        /// </summary>
        public string AdminPubKey { get; set; }
        public bool WithHub { get; set; }
        public string[] Modules { get; set; }
    }

    public class HubServersProjectsContoursCloneContext
    {
        public long ContourId { get; set; }
        public string AdminPasswordBlob { get; set; }
        public string SnapshotName { get; set; }
        public long OperationId { get; set; }
    }

    public class HubServersProjectsContoursCloneProcessResult
    {
        public long ContourId { get; set; }
        public string AdminPasswordBlob { get; set; }
        public string SnapshotName { get; set; }
        public long OperationId { get; set; }
    }

    public class HubServersProjectsContoursCloneErrors
    {
        [Description("Контура-источника нет — снесён или ссылка устарела")]
        public const string ContourNotFound = "ContourNotFound";
        [Description("Режим клона — dynamic или sealed")]
        public const string ModeInvalid = "ModeInvalid";
        [Description("Для dynamic-клона нужна ветка (у источника её нет)")]
        public const string BranchRequired = "BranchRequired";
        [Description("Для sealed-клона нужна версия (у источника её нет)")]
        public const string VersionRequired = "VersionRequired";
        [Description("Данные клона — snapshot, fresh или none")]
        public const string DataInvalid = "DataInvalid";
        [Description("Нужен публичный ключ для пароля администратора")]
        public const string AdminPubKeyRequired = "AdminPubKeyRequired";
        /// <summary>
        /// Name must be unique within one server and project pair.
        /// </summary>
        [Description("Контур с таким именем у пары сервер-проект уже есть")]
        public const string ContourAlreadyExists = "ContourAlreadyExists";
    }
}
