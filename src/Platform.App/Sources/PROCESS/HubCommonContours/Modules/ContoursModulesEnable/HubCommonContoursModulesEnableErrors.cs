/*
 * Error codes for enabling a contour module. Each constant's value equals its own name, and its
 * Description attribute holds a human-readable Russian explanation.
 */
using System.ComponentModel;

namespace ELTATIX.Sources.PROCESS;

public class HubCommonContoursModulesEnableErrors
{
    [Description("Контура нет — снесён или ссылка устарела")]
    public const string ContourNotFound = "ContourNotFound";

    [Description("Такого модуля контура нет (есть: files)")]
    public const string ModuleUnknown = "ModuleUnknown";

    [Description("Версия модуля не указана, а текущей версии у образа в реестре ещё нет")]
    public const string ModuleVersionMissing = "ModuleVersionMissing";
}
