/*
 * Lists the contours of one project as JSON rows, each carrying the name of its server. Stages
 * chain through GetNextStage: Start goes to ContoursQuery. ContoursQuery goes straight to Success
 * when the project has no contours, and to ServersGetList otherwise. ServersGetList then leads to
 * PrepareData and on to Success. The stages share Context: Contours and Servers are filled by the
 * two queries and read when View is built, and View becomes the result. The explicit
 * IProcessScript members only forward to the base class.
 */
using Newtonsoft.Json.Linq;
using ELTATIX.Common.Constructs.Abstracts;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;
using ELTATIX.Common.Utils.Extensions.Core;
using System.ComponentModel.DataAnnotations;
using ELTATIX.Script.Helpers;
using CRUD.Models.Contour;
using CRUD.Models.Server;
using CRUD.Models.AdapterRepository;
using CRUD.Models.GitRepository;
using CRUD.Core.Contract;
using CRUD.Core.Caller;
using Newtonsoft.Json;
using System.Linq;

namespace ELTATIX.Sources.PROCESS
{
	/// <summary>
	/// Получение списка контуров
	/// </summary>
	[Process("Hub.Projects.Contours.Query")]
	public class HubProjectsContoursQuery : BaseTypedProcess<
		HubProjectsContoursQueryInitObject,
		HubProjectsContoursQueryContext,
		HubProjectsContoursQueryProcessResult
	>, IProcessScript
	{
		#region ==> Constructors ================================

		/// <summary>
		/// Hands the raw init JSON and the session straight to the base class, with no setup of its
		/// own.
		/// </summary>
		public HubProjectsContoursQuery(JToken initObject, JObject session) : base(initObject, session) {}

		#endregion

		#region ==> Default Properties ==========================
		public override string Layer => "platform";

		#endregion

		#region ==> Process ======================================

		#region --> Stages --> Common Steps --> Start
		public StartDefinition Start()
		{
			// Start does no work itself; it only passes control to the contour query.
			return new StartDefinition("Start")
			{
				GetNextStage = () => () => ContoursQuery()
			};
		}
		#endregion

		#region --> Stages --> End Steps --> Failed
		public EndDefinition Failed()
		{
			return new EndDefinition($"Failed")
			{
				GetData = (EndData stage) => {
					// The failure result is built from the Error value inherited from the base
					// class.
					return FailedResult(Error);
				}
			};
		}
		#endregion

		#region --> Stages --> End Steps --> Success
		public EndDefinition Success()
		{
			return new EndDefinition($"Success")
			{
				GetData = (EndData stage) => {
					// Both paths that reach this stage set View first: the empty-project branch
					// sets it to an empty array and PrepareData fills it.
					return SuccessResult(new HubProjectsContoursQueryProcessResult {
						Contours = Context.View
					});
				}
			};
		}
		#endregion

		#region --> Stages --> 1-queries --> Контоур проекта
		public CRUDQuery<ContourEntity> ContoursQuery() => new CRUDQuery<ContourEntity>("Получаем контуры проекта")
		{
			GetData = (CRUDData stage) => {
				// Matches contours whose ProjectId equals InitObject.ProjectId and asks for at
				// most 1000 rows, so a larger project yields only the rows the query returns up to
				// that cap.
				return new CRUDQueryRequest {
					Filter = QB.Filter("And",
						QB.Condition("long", nameof(ContourEntity.ProjectId), "Equal", InitObject.ProjectId)
					),
					Limit = 1000
				};
			},
			GetNextStage = (result) => {
				Context.Contours = result.Models;
				// With no contours there are no server ids to fetch, so the server lookup is
				// skipped and an empty View goes straight to Success.
				if (Context.Contours.Length == 0) {
					Context.View = [];
					return Success;
				}
				return ServersGetList;
			}
		};
		#endregion

		#region --> Stages --> 2-queries --> Список серверов контуров
		public CRUDGetList<ServerEntity> ServersGetList() => new CRUDGetList<ServerEntity>("Получаем серверы контуров")
		{
			GetData = (CRUDData stage) => {
				// Server ids are boxed to object and de-duplicated, so contours on servers 5, 5
				// and 7 request ids [5, 7].
				return new CRUDGetListRequest {
					Ids = Context.Contours.Select(c => (object) c.ServerId).Distinct().ToArray()
				};
			},
			GetNextStage = (result) => {
				// Kept so PrepareData can look up each contour's server name.
				Context.Servers = result.Models;
				return PrepareData;
			}
		};
		#endregion

		#region --> Stages --> 3-transforms --> Подготовка данных
		public TransformDefinition PrepareData() => new TransformDefinition("Подготовка данных")
		{
			GetNextStage = () => {
				// Builds one JSON row per contour, in contour order. First requires every
				// contour's ServerId to appear in Servers, because it throws when no server
				// matches.
				Context.View = new JArray(Context.Contours.Select(c => new JObject
				{
					["Id"] = c.Id,
					["Name"] = c.Name,
					["Domain"] = c.Domain,
					["Mode"] = c.Mode,
					["Branch"] = c.Branch,
					["AppVersion"] = c.AppVersion,
					["Status"] = c.Status,
					["ServerId"] = c.ServerId,
					["ServerName"] = Context.Servers.First(s => s.Id == c.ServerId).Name
				}));

				return Success;
			}
		};
		#endregion

		#endregion

		#region ==> Interface ===================================
		#region --> IProcessScript --> GetContext()
		/// <summary>
		/// Получение контекста процесса
		/// </summary>
		JObject IProcessScript.GetContext()
		{
			// These explicit interface members forward to the base-class methods of the same name,
			// so the host drives the process through IProcessScript.
			return GetContext();
		}
		#endregion
		#region --> IProcessScript --> GetSession()
		/// <summary>
		/// Получение атрибутов сессии
		/// </summary>
		JObject IProcessScript.GetSession()
		{
			return GetSession();
		}
		#endregion
		#region --> IProcessScript --> Clear()
		/// <summary>
		/// Очистка контекста и сессии
		/// </summary>
		void IProcessScript.Clear()
		{
			Clear();
		}
		#endregion
		#region --> IProcessScript --> SetResult()
		/// <summary>
		/// Установка результата выполнения стадии
		/// Данный метод вызывает система
		/// </summary>
		/// <param name="result">Результат выполнения стадии</param>
		void IProcessScript.SetResult(StageResult result)
		{
			SetResult(result);
		}
		#endregion
		#region --> IProcessScript --> SetContext()
		/// <summary>
		/// Установка контекста процесса
		/// </summary>
		/// <param name="context">Контекст</param>
		void IProcessScript.SetContext(JObject context)
		{
			SetContext(context);
		}
		#endregion
		#region --> IProcessScript --> SetSession()
		/// <summary>
		/// Установка атрибутов сессии
		/// </summary>
		/// <param name="session">Атрибуты сессии</param>
		void IProcessScript.SetSession(JObject session)
		{
			SetSession(session);
		}
		#endregion
		#endregion
	}
}
