/*
 * Declares the Execute-type System.CmdTester.CaseSave command and binds it to a handler deriving
 * from BaseFrontHandlerExecute. The command saves a named test case for a command. It reports the
 * case id, whether the case was newly created, and the adapter type.
 */
using ProcessHandler.Core.Settings;
using SAL.Abstractions;
using SAL.Schema;

namespace GenericHandlers.SystemCmdTesterCaseSave;

public static class SystemCmdTesterCaseSaveProcessConfig
{
    /// <summary>
    /// CommandName, Name and Case are flagged required, and Front is a nullable bool. SaveCompleted
    /// is left unset here.
    /// </summary>
    public static readonly FrontProcessConfig Value = new()
    {
        Method = "System.CmdTester.CaseSave",
        HandlerType = "Execute",
        ProcessName = "System.CmdTester.CaseSave",
        SaveManual = true,
        CommandDto =
        [
            new() { Name = "CommandName", Type = "string", IsRequired = true },
            new() { Name = "Name", Type = "string", IsRequired = true },
            new() { Name = "Description", Type = "string" },
            new() { Name = "Front", Type = "bool?" },
            new() { Name = "Case", Type = "JObject", IsRequired = true }
        ],
        ResultDto =
        [
            new() { Name = "CaseId", Type = "long" },
            new() { Name = "Created", Type = "bool" },
            new() { Name = "AdapterType", Type = "string" }
        ],
        ErrorsDto =
        [
            new()
            {
                // CaseInvalid covers a case left empty or one that fails the command's schema.
                // CommandNotFound means the command is absent from the registry of live adapters.
                Code = "CaseInvalid",
                Description = "Кейс не заполнен или не проходит схему команды"
            },
            new()
            {
                Code = "CommandNotFound",
                Description = "Команды нет в реестре живых адаптеров"
            }
        ]
    };
}

[Command("System.CmdTester.CaseSave", Exposure.FrontExecute)]
public class SystemCmdTesterCaseSaveFrontHandlerExecute(Autofac.ILifetimeScope scope)
    : ProcessHandler.Core.Implementations.Front.BaseFrontHandlerExecute(scope,
        SystemCmdTesterCaseSaveProcessConfig.Value);
