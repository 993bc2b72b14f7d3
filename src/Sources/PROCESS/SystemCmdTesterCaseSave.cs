/*
 * Declares the data shapes for saving a command tester case. These are the input naming a command
 * and a case, the context and result fields for the adapter type, case id and whether the case was
 * created, and the error codes the save can report.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Runtime;

using Npgsql;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;

using ELTATIX.Script;
using ELTATIX.Script.Helpers;


namespace ELTATIX.Sources.PROCESS
{
    #region Инициализация

    public class SystemCmdTesterCaseSaveInitObject
    {
        [Required]
        public string CommandName { get; set; }

        [Required]
        public string Name { get; set; }

        public string Description { get; set; }

        /// <summary>
        /// Nullable, so an absent flag stays distinct from false.
        /// </summary>
        public bool? Front { get; set; }

        [Required]
        public JObject Case { get; set; }
    }

    #endregion

    #region Контекст процесса

    public class SystemCmdTesterCaseSaveContext
    {
        public string AdapterType { get; set; }
        public long CaseId { get; set; }
        public bool Created { get; set; }
    }

    #endregion

    #region Результат процесса

    public class SystemCmdTesterCaseSaveProcessResult
    {
        public long CaseId { get; set; }
        public bool Created { get; set; }
        public string AdapterType { get; set; }
    }

    #endregion

    #region Ошибки процесса

    public class SystemCmdTesterCaseSaveErrors
    {
        /// <summary>
        /// Each error constant's value equals its name, and the Description attribute holds the
        /// readable text.
        /// </summary>
        [Description("Кейс не заполнен или не проходит схему команды")]
        public const string CaseInvalid = "CaseInvalid";

        [Description("Команды нет в реестре живых адаптеров")]
        public const string CommandNotFound = "CommandNotFound";
    }

    #endregion
}
