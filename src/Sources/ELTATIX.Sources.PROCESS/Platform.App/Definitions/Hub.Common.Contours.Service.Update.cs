/*
 * Updates one service of a contour to a given version and records the run in the server operations
 * table. The process first loads the contour, then its server and project using the ids stored on
 * the contour. It adds an operation record with status running and sends the update command to the
 * agent of that server. Depending on the agent's answer, it marks the record succeeded or failed
 * and ends. All stages share the Context: ServerGet and ProjectGet need Contour, OperationAdd
 * needs all three entities, and the closing stages need OperationId, so the stage order matters.
 */
using CRUD.Core.Contract;
using CRUD.Models.Contour;
using CRUD.Models.Project;
using CRUD.Models.Server;
using CRUD.Models.ServerOperation;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using System;
using System.ComponentModel;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;

namespace ELTATIX.Sources.PROCESS
{
	// Обновление одного сервиса контура до версии. Работа выполняется агентом
	// сервера командой Server.Contour.UpdateService.
	public class HubCommonContoursServiceUpdateInitObject
	{
		//Id контура
		public long ContourId { get; set; }

		// Имя сервиса
		public string Service { get; set; }

		// Версия
		public string Version { get; set; }
	}

	/// <summary>
	/// Stages fill this object one after another as the process runs, so any field is empty until
	/// the stage that sets it has passed.
	/// </summary>
	public class HubCommonContoursServiceUpdateContext
	{
		// Контур
		public ContourEntity Contour { get; set; }

		//Сервер контура
		public ServerEntity Server { get; set; }

		//Проект контура
		public ProjectEntity Project { get; set; }

		//Id журнальной записи операции (ServerOperation, тип Contour.UpdateService)
		public long OperationId { get; set; }

		// Лог агента и его хвост — для журнала
		public string LogFile { get; set; }
		/// <summary>
		/// Only LogTail goes back to the caller; LogFile is written only into the operation record.
		/// </summary>
		public string LogTail { get; set; }
	}

	/// <summary>
	/// Returned by the Success end; Failed returns the Error instead.
	/// </summary>
	public class HubCommonContoursServiceUpdateProcessResult
	{
		public long OperationId { get; set; }
		public string LogTail { get; set; }
	}

	public class HubCommonContoursServiceUpdateErrors
	{
		/// <summary>
		/// The Description text explains the code to readers of the error; the constant value
		/// itself is the code.
		/// </summary>
		[Description("Контура нет — снесён или ссылка устарела")]
		public const string ContourNotFound = "ContourNotFound";
	}

	[Process("Hub.Common.Contours.Service.Update")]
	public class HubCommonContoursServiceUpdate : BaseTypedProcess<HubCommonContoursServiceUpdateInitObject, HubCommonContoursServiceUpdateContext, HubCommonContoursServiceUpdateProcessResult>, IProcessScript
	{
		public HubCommonContoursServiceUpdate(JToken initObject, JObject session) : base(initObject, session)
		{
		}

		public override string Layer => "platform";

		// Операция пишется в таблицу операций через CRUD. Агент делает работу и возвращает лог.
		public StartDefinition Start() => new StartDefinition("Start")
		{
			GetNextStage = () => ContourGet
		};

		public EndDefinition Failed() => new EndDefinition("Failed")
		{
			GetData = stage => FailedResult(Error)
		};
		public EndDefinition Success() => new EndDefinition("Success")
		{
			GetData = stage => SuccessResult(new HubCommonContoursServiceUpdateProcessResult
			{
				OperationId = Context.OperationId, LogTail = Context.LogTail
			})
		};

		public CRUDGet<ContourEntity> ContourGet() => new CRUDGet<ContourEntity>("Получаем контур")
		{
			GetData = stage => new CRUDGetRequest {Id = InitObject.ContourId},
			GetNextStage = result =>
			{
				Context.Contour = result.Model;
				return ServerGet;
			},
			GetNextErrorStage = () =>
			{
				// Only a missing contour is turned into ContourNotFound; any other error code gets
				// no next stage here. ServerGet and ProjectGet have no error stage, so a missing
				// server or project is not mapped this way.
				if (Error.Code == "EntityNotFound")
				{
					Error = SALError.Create(HubCommonContoursServiceUpdateErrors.ContourNotFound, $"Контура #{InitObject.ContourId} нет", null, null);
					return Failed;
				}

				return null;
			}
		};

		public CRUDGet<ServerEntity> ServerGet() => new CRUDGet<ServerEntity>("Получаем сервер")
		{
			GetData = stage => new CRUDGetRequest {Id = Context.Contour.ServerId},
			GetNextStage = result =>
			{
				Context.Server = result.Model;
				return ProjectGet;
			}
		};

		public CRUDGet<ProjectEntity> ProjectGet() => new CRUDGet<ProjectEntity>("Получаем проект")
		{
			GetData = stage => new CRUDGetRequest {Id = Context.Contour.ProjectId},
			GetNextStage = result =>
			{
				Context.Project = result.Model;
				return OperationAdd;
			}
		};

		public CRUDAdd<ServerOperationEntity> OperationAdd() => new CRUDAdd<ServerOperationEntity>("Журналируем шаг")
		{
			GetData = stage => new ServerOperationEntity
			{
				ServerId = Context.Server.Id,
				ContourId = Context.Contour.Id,
				Type = "Contour.UpdateService",
				Status = "running",
				ProcessId = (long)Session["ProcessId"],
				Summary = $"{Context.Project.Name}/{Context.Contour.Name}: {InitObject.Service} → {InitObject.Version}"
			},
			GetNextStage = result =>
			{
				Context.OperationId = result.Model.Id;
				return AgentCommand;
			}
		};

		public CommandDefinition AgentCommand() => new CommandDefinition("Команда агенту", "Server.Contour.UpdateService")
		{
			GetData = stage =>
			{
				// Type and name route the command to the agent registered under the contour
				// server's name.
				stage.CommandHandlerType = "Server.Agent";
				stage.CommandHandlerName = Context.Server.Name;
				return new {Project = Context.Project.Name, Contour = Context.Contour.Name, Service = InitObject.Service, Version = InitObject.Version};
			},
			GetNextStage = () =>
			{
				// Both log values are stored before the Success check, so the exception text and
				// the failed operation record can carry them.
				Context.LogFile = (string)Result["LogFile"];
				Context.LogTail = (string)Result["LogTail"];

				if (!(bool)Result["Success"])
					throw new InvalidOperationException($"Скрипт агента вернул неуспех — лог {Context.LogFile}: {Context.LogTail}");

				return OperationSucceed;
			},
			GetNextErrorStage = () => OperationFail
		};

		/// <summary>
		/// FinishedAt is set in UTC; the status changes from running to failed, and the process
		/// always ends with Failed afterwards.
		/// </summary>
		public CRUDUpdate<ServerOperationEntity> OperationFail() => new CRUDUpdate<ServerOperationEntity>("Закрываем шаг неуспехом")
		{
			GetData = stage => CRUDPatch.Of<ServerOperationEntity>(Context.OperationId)
				.Set(x => x.Status, "failed")
				.Set(x => x.LogFile, Context.LogFile)
				.Set(x => x.FinishedAt, DateTime.UtcNow),
			GetNextStage = result => Failed
		};

		/// <summary>
		/// Only reached after the agent reports Success true.
		/// </summary>
		public CRUDUpdate<ServerOperationEntity> OperationSucceed() => new CRUDUpdate<ServerOperationEntity>("Закрываем шаг успехом")
		{
			GetData = stage => CRUDPatch.Of<ServerOperationEntity>(Context.OperationId)
				.Set(x => x.Status, "succeeded")
				.Set(x => x.LogFile, Context.LogFile)
				.Set(x => x.FinishedAt, DateTime.UtcNow),
			GetNextStage = result => Success
		};
	}
}
