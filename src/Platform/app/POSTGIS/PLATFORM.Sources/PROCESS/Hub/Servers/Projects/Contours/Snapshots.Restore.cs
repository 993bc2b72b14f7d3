/*
 * Defines restore error codes as string constants whose values equal their names, each with a
 * Description attribute giving readable text retrievable through reflection.
 */
using System.ComponentModel;                                                    // Для Description в справочнике ошибок.

namespace ELTATIX.Sources.PROCESS
{
    #region SERVICE

    public class HubServersProjectsContoursSnapshotsRestoreErrors
    {
        #region DESCRIPTION

        [Description("Снапшота нет — удалён или ссылка устарела")]
        public const string SnapshotNotFound = "SnapshotNotFound";

        [Description("Снапшот не готов — восстанавливать нечего")]
        public const string SnapshotNotReady = "SnapshotNotReady";

        /// <summary>
        /// Unlike the two codes above, this one concerns a requested database rather than the
        /// snapshot itself.
        /// </summary>
        [Description("Запрошенной базы нет в снапшоте")]
        public const string DatabaseNotInSnapshot = "DatabaseNotInSnapshot";

        #endregion
    }

    #endregion
}
