/*
 * Saves a command test case by adding a new one or updating the existing one with the same command
 * name and case name. Control runs Start, SchemaValidate, CaseGet, then CaseAdd or CaseUpdate, and
 * ends in Success; a case that fails the schema or a failed validation call ends in Failed. Each
 * stage names its successor by returning a stage method from its GetNextStage delegate. Stages
 * pass data through Context: SchemaValidate sets AdapterType, CaseGet or CaseAdd sets CaseId, and
 * only CaseAdd sets Created. Success copies these three values into the process result.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;
using SAL.Abstractions;
using CRUD.Models.CmdTesterCase;
using CRUD.Core.Contract;
using System.Linq.Expressions;
using ELTATIX.Script.Helpers;

namespace ELTATIX.Sources.PROCESS
{
    [Process("System.CmdTester.CaseSave")]
    public class SystemCmdTesterCaseSave : BaseTypedProcess<SystemCmdTesterCaseSaveInitObject, SystemCmdTesterCaseSaveContext, SystemCmdTesterCaseSaveProcessResult>, IProcessScript
    {
		public SystemCmdTesterCaseSave(JToken initObject, JObject session) : base(initObject, session)
		{
		}
		
        public override string Layer => "system";
        
        // Start: Добавление или обновление кейса
        public StartDefinition Start()
        {
            StartDefinition stage = new StartDefinition("Start");
            
            // Start does no work of its own and always hands control to the schema check.
            stage.GetNextStage = () => 
            {
                return SchemaValidate;
            };
            
            return stage;
        }
        
        // Failed
        public EndDefinition Failed()
        {
            EndDefinition stage = new EndDefinition("Failed");
            
            stage.GetData = stage => 
            {
                // Error is filled in by SchemaValidate before either of its branches returns
                // Failed, so this reports that error.
                return FailedResult(Error);
            };
            
            return stage;
        }
        
        // Success
        public EndDefinition Success()
        {
            EndDefinition stage = new EndDefinition("Success");
            
            stage.GetData = stage => 
            {
                return SuccessResult(new SystemCmdTesterCaseSaveProcessResult
                {
                    CaseId = Context.CaseId,
                    Created = Context.Created,
                    AdapterType = Context.AdapterType,
                });
            };
            
            return stage;
        }
        
        // SchemaValidate
        public CommandDefinition SchemaValidate()
        {
            CommandDefinition stage = new CommandDefinition("Проверяем кейс по схеме команды", "Observer.Adapters.CommandValidate");
            
            stage.GetData = stage => 
            {
                return new
                {
                    Command = InitObject.CommandName,
                    Data = InitObject.Case,
                    Front = InitObject.Front,
                };
            };
            
            stage.GetNextStage = () =>
            {
                // AdapterType is read before the Valid flag is checked, so it is stored in Context
                // even when the case turns out to be invalid.
                Context.AdapterType = (string)Result["AdapterType"];
                
                if (!(bool)Result["Valid"])
                {
                    // The returned error strings are joined into one message, e.g. errors "a" and
                    // "b" give "a; b".
                    Error = SALError.Create("CaseInvalid", "Кейс «" + InitObject.Name + "» не проходит схему команды " + InitObject.CommandName + ": " + string.Join("; ", ((IEnumerable<JToken>)Result["Errors"]).Select(e => (string)e)));
                                        
                    return Failed;
                }

                return CaseGet;
            };
            
            stage.GetNextErrorStage = () =>
            {
                // Error still holds the error from the validation command at this point, so its
                // code is embedded in the new message before Error is replaced.
                Error = SALError.Create("CommandNotFound", "Команда " + InitObject.CommandName + " не найдена в реестре живых адаптеров (" + Error.Code + ")");
                
                return Failed;
            };
            
            return stage;
        }
        
        
        // CaseGet
        public CRUDQuerySingle<CmdTesterCaseEntity> CaseGet()
        {
            CRUDQuerySingle<CmdTesterCaseEntity> stage = new CRUDQuerySingle<CmdTesterCaseEntity>("Ищем кейс по команде и имени");

            stage.GetData = stage => 
            {
                CRUDQuerySingleRequest request = new CRUDQuerySingleRequest
                {
                    Default = true,
                };
                
                // Command name and case name together serve as the lookup key, so saving the same
                // pair twice updates rather than duplicates.
                request.Filter = QB.Filter("And",
                    QB.Condition("string", "CommandName", "Equal", InitObject.CommandName),
                    QB.Condition("string", "Name", "Equal", InitObject.Name));

                return request;
            };

            stage.GetNextStage = result =>
            {
                // No match means a new case, so the add path runs and CaseId is left for CaseAdd
                // to fill.
                if (result.Model == null)
                {
                    return CaseAdd;
                }
            
                // The found Id is needed by CaseUpdate to build its patch and is also returned in
                // the result.
                Context.CaseId = result.Model.Id;
                
                return CaseUpdate;
            };

            return stage;
        }
        
        // CaseAdd
        public CRUDAdd<CmdTesterCaseEntity> CaseAdd()
        {
            CRUDAdd<CmdTesterCaseEntity> stage = new CRUDAdd<CmdTesterCaseEntity>("Добавляем кейс");

            stage.GetData = stage =>
            {
                return new CmdTesterCaseEntity
                {
                    CommandName = InitObject.CommandName,
                    Name = InitObject.Name,
                    Description = InitObject.Description,
                    Front = InitObject.Front ?? false,
                    Case = InitObject.Case.ToString(Formatting.None),
                };
            };
            
            stage.GetNextStage = result =>
            {
                Context.CaseId = result.Model.Id;
                
                // Created is set only here; on the update path it keeps its default false.
                Context.Created = true;

                return Success;
            };

            return stage;
        }
        
        // CaseUpdate
        public CRUDUpdate<CmdTesterCaseEntity> CaseUpdate()
        {
            CRUDUpdate<CmdTesterCaseEntity> stage = new CRUDUpdate<CmdTesterCaseEntity>("Обновляем кейс");

            stage.GetData = stage => 
            {
                // Only Description, Front and Case are patched, so the key fields stay as found; a
                // null Description is passed through as null.
                return CRUDPatch.Of<CmdTesterCaseEntity>(Context.CaseId)
                    .Set(x => x.Description, InitObject.Description)
                    .Set(x => x.Front, InitObject.Front ?? false)
                    .Set(x => x.Case, InitObject.Case.ToString(Formatting.None));
            };
            
            stage.GetNextStage = result =>
            {
                return Success;
            };
        
            return stage;
        }
        
    }
    
}
