/*
 * Error codes for the contour clone scenario: each constant's value is its own name via nameof,
 * and its Description attribute holds the human-readable message.
 */
using System.ComponentModel;

namespace ELTATIX.Sources.PROCESS
{
    /// <summary>
    /// Ошибки сценария клонирования.
    /// </summary>
    public class HubCommonContoursCloneErrors
    {
        /// <summary>
        /// The stored code is the identifier itself, so renaming a constant also changes the string
        /// value it carries.
        /// </summary>
        [Description("Контура-источника нет — снесён или ссылка устарела")]
        public const string ContourNotFound = nameof(ContourNotFound);

        [Description("Режим клона — dynamic или sealed")]
        public const string ModeInvalid = nameof(ModeInvalid);

        /// <summary>
        /// Tied to the dynamic mode, while VersionRequired below is tied to the sealed mode.
        /// </summary>
        [Description("Для dynamic-клона нужна ветка (у источника её нет)")]
        public const string BranchRequired = nameof(BranchRequired);

        [Description("Для sealed-клона нужна версия (у источника её нет)")]
        public const string VersionRequired = nameof(VersionRequired);

        [Description("Данные клона — snapshot, fresh или none")]
        public const string DataInvalid = nameof(DataInvalid);

        [Description("Нужен публичный ключ для пароля администратора")]
        public const string AdminPubKeyRequired = nameof(AdminPubKeyRequired);

        [Description("Контур с таким именем у пары сервер-проект уже есть")]
        public const string ContourAlreadyExists = nameof(ContourAlreadyExists);
    }
}
