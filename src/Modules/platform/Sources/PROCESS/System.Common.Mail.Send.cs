/*
 * Sends an email built from a named template as a chain of stages. It loads the template by name,
 * fills its subject, HTML and text from the init data, and writes a queued mail-log record. It
 * then hands delivery to the scheduler and patches that record as sent, queued or failed. Stages
 * pass data forward through Context, so each one depends on fields set by earlier stages. A
 * missing template or missing variables end at Failed before anything is logged.
 */
using System;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Linq;

using Newtonsoft.Json.Linq;

using SAL.Schema;
using SAL.Abstractions;

using CRUD.Models.MailTemplate;
using CRUD.Models.MailLog;
using CRUD.Core.Contract;

using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages;
using ELTATIX.Common.Definitions.Stages.Definitions;
using ELTATIX.Script.Helpers;

namespace ELTATIX.Sources.PROCESS
{
	[Process("System.Common.Mail.Send")] 
	public class SystemCommonMailSend : BaseTypedProcess<SystemCommonMailSendInitObject, SystemCommonMailSendContext, SystemCommonMailSendProcessResult>, IProcessScript
	{
		public SystemCommonMailSend(JToken initObject, JObject session) : base(initObject, session)
		{
		}

		public override string Layer => "system";

		/// <summary>Старт стадии</summary>
		public StartDefinition Start() => new StartDefinition("Start")
		{
			GetNextStage = () => TemplateGet
		};

		/// <summary>Стадия завершения процесса с ошибкой</summary>
		public EndDefinition Failed() => new EndDefinition("Failed")
		{
			GetData = (EndData stage) => FailedResult(Error)
		};

		/// <summary>Стадия успешного завершения процесса</summary>
		public EndDefinition Success() => new EndDefinition("Success")
		{
			GetData = (EndData stage) => SuccessResult(new SystemCommonMailSendProcessResult {
				MailLogId = Context.MailLogId,
				RunId = Context.RunId,
				MailId = Context.MailId,
				Waited = Context.Waited
			})
		};

		/// <summary>Читаем шаблон письма</summary>
		public CRUDQuerySingle<MailTemplateEntity> TemplateGet() => new CRUDQuerySingle<MailTemplateEntity>("Читаем шаблон письма")
		{
			GetData = (CRUDData stage) => new CRUDQuerySingleRequest
			{
				Filter = QB.Filter("And",
					QB.Condition("string", "Name", "Equal", InitObject.Template)
				)
			},
			GetNextStage = (CRUDModelResult<MailTemplateEntity> result) =>
			{
				// Render reads Subject, Html and Text from this stored template.
				Context.Template = result.Model;
				return Render;
			},
			GetNextErrorStage = () =>
			{
				// Only EntityNotFound is turned into MailTemplateNotFound. For any other code,
				// null is returned and the original Error stays as it is.
				if (Error.Code != "EntityNotFound") return null;
				Error = SALError.Create("MailTemplateNotFound", $"Шаблон письма «{InitObject.Template}» не найден");
				return Failed;
			}
		};

		/// <summary>Подставляем данные в шаблон</summary>
		public TransformDefinition Render() => new TransformDefinition("Подставляем данные в шаблон")
		{
			GetNextStage = () =>
			{
				// Absent Data becomes an empty object, so every placeholder then resolves as
				// missing and the process fails with MailTemplateVariableMissing.
				var data = InitObject.Data ?? new JObject();
				var missing = new List<string>();

				//выдает текст для пути; дата — ISO;
				//null/отсутствие считаются ошибкой
				string TakeValue(string path)
				{
					// A missing token and a JSON null are treated the same way: the path is
					// recorded and an empty string is returned. Rendering therefore continues, and
					// all gaps are reported together.
					var token = data.SelectToken(path);
					if (token == null || token.Type == JTokenType.Null)
					{
						missing.Add(path);
						return "";
					}

					// Dates use the round-trip "o" format, so the output does not depend on the
					// current culture.
					return token.Type == JTokenType.Date ? ((DateTime)token).ToString("o") : token.ToString();
				}

				//возвращает текст для пути с форматированием
				string FormatValue(string path, string format)
				{
					var token = data.SelectToken(path);
					if (token == null || token.Type == JTokenType.Null)
					{
						missing.Add(path);
						return "";
					}

					if (token.Type == JTokenType.Date)
					{
						return ((DateTime)token).ToString(format);
					}

					//строка с датой — тоже поддерживаем формат даты
					if (token.Type == JTokenType.String && DateTime.TryParse(token.ToString(), null, System.Globalization.DateTimeStyles.RoundtripKind, out var date))
					{
						return date.ToString(format);
					}

					// Values that parse as numbers are formatted invariantly. For example, total 5
					// with format 0.00 gives "5.00".
					if (double.TryParse(token.ToString(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var number))
					{
						return number.ToString(format, System.Globalization.CultureInfo.InvariantCulture);
					}

					// Any other value ignores the format and is written as text.
					return token.ToString();
				}

				//для html значения экранируются, чтобы не ломать разметку
				string Substitute(string template, bool html)
				{
					if (string.IsNullOrEmpty(template)) return template;

					// The ampersand is replaced first so the entities produced by the later
					// replacements are not escaped twice.
					string Escape(string value) => value.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");

					//{{{path}}} — без экранирования (вложенный html); конструкция {{path|format}} — с форматом
					var result = Regex.Replace(template, @"\{\{\{\s*([\w.]+)\s*\}\}\}", m => TakeValue(m.Groups[1].Value));
					// Paths allow only word characters and dots. An optional format follows a pipe
					// and runs up to the first closing brace, with surrounding spaces trimmed. For
					// example, {{ total | 0.00 }} reads total with format 0.00.
					result = Regex.Replace(result, @"\{\{\s*([\w.]+)\s*(?:\|\s*([^}]+?)\s*)?\}\}", m =>
					{
						var value = m.Groups[2].Success ? FormatValue(m.Groups[1].Value, m.Groups[2].Value) : TakeValue(m.Groups[1].Value);
						return html ? Escape(value) : value;
					});

					return result;
				}

				// All three parts are rendered before the missing check, so the error lists gaps
				// from the subject, HTML and text alike.
				Context.Subject = Substitute(Context.Template.Subject, false);
				Context.Html = Substitute(Context.Template.Html, true);
				Context.Text = Substitute(Context.Template.Text, false);

				if (missing.Count > 0)
				{
					// Distinct lists a path only once, even when it is used in several places.
					Error = SALError.Create("MailTemplateVariableMissing", $"Шаблон «{InitObject.Template}»: нет данных для {string.Join(", ", missing.Distinct())}");
					return Failed;
				}

				return LogAdd;
			}
		};

		/// <summary>Записываем письмо в журнал</summary>
		public CRUDAdd<MailLogEntity> LogAdd() => new CRUDAdd<MailLogEntity>("Записываем письмо в журнал")
		{
			GetData = (CRUDData stage) => new MailLogEntity
			{
				To = InitObject.To,
				Subject = Context.Subject,
				Status = "queued",
				CreatedAt = DateTime.UtcNow
			},
			GetNextStage = (CRUDModelResult<MailLogEntity> result) =>
			{
				// The new record's Id is what the later update stages patch, and it is also passed
				// to the scheduled process.
				Context.MailLogId = result.Model.Id;
				// When Wait is not given it defaults to true, so the scheduler call waits for the
				// send result.
				Context.Waited = InitObject.Wait ?? true;
				return SchedulerRun;
			}
		};

		/// <summary>Ставим отправку планировщику</summary>
		public CommandDefinition SchedulerRun() => new CommandDefinition("Ставим отправку планировщику", "Scheduler.Run")
		{
			GetData = (CommandData stage) => new
			{
				Process = "system/Отправка письма",
				Data = new
				{
					to = InitObject.To,
					subject = Context.Subject,
					html = Context.Html,
					text = Context.Text,
					mailLogId = Context.MailLogId
				},
				Retry = InitObject.Retry,
				Wait = Context.Waited
			},
			GetNextStage = () =>
			{
				// RunId is read on every success, while MailId is read from the nested Result
				// object only when the run was awaited.
				Context.RunId = (long)Result["RunId"];

				if (Context.Waited)
				{
					Context.MailId = (string)Result["Result"]["MailId"];
					return LogUpdateSent;
				}

				return LogUpdateQueued;
			},
			GetNextErrorStage = () =>
			{
				// The scheduler's error is copied into Context because LogUpdateFailed and the
				// final MailNotSent message both need it, and Error is replaced at the end.
				Context.FailCode = Error.Code;
				Context.FailMessage = Error.Message;
				return LogUpdateFailed;
			}
		};

		/// <summary>Отмечаем письмо отправленным</summary>
		public CRUDUpdate<MailLogEntity> LogUpdateSent() => new CRUDUpdate<MailLogEntity>("Отмечаем письмо отправленным")
		{
			GetData = (CRUDData stage) => CRUDPatch.Of<MailLogEntity>(Context.MailLogId)
				.Set(x => x.Status, "sent")
				.Set(x => x.RunId, Context.RunId)
				.Set(x => x.MailId, Context.MailId)
				.Set(x => x.SentAt, DateTime.UtcNow),
			GetNextStage = (CRUDModelResult<MailLogEntity> result) => Success
		};

		/// <summary>Отмечаем письмо поставленным</summary>
		public CRUDUpdate<MailLogEntity> LogUpdateQueued() => new CRUDUpdate<MailLogEntity>("Отмечаем письмо поставленным")
		{
			GetData = (CRUDData stage) => CRUDPatch.Of<MailLogEntity>(Context.MailLogId)
				.Set(x => x.Status, "queued")
				.Set(x => x.RunId, Context.RunId),
			GetNextStage = (CRUDModelResult<MailLogEntity> result) => Success
		};

		/// <summary>Отмечаем письмо неотправленным</summary>
		public CRUDUpdate<MailLogEntity> LogUpdateFailed() => new CRUDUpdate<MailLogEntity>("Отмечаем письмо неотправленным")
		{
			GetData = (CRUDData stage) => CRUDPatch.Of<MailLogEntity>(Context.MailLogId)
				.Set(x => x.Status, "failed")
				.Set(x => x.Error, Context.FailCode + ": " + Context.FailMessage),
			GetNextStage = (CRUDModelResult<MailLogEntity> result) =>
			{
				// The log is marked failed first; the process then ends with MailNotSent carrying
				// the scheduler's original code and message.
				Error = SALError.Create("MailNotSent", $"Письмо на {InitObject.To} не отправлено ({Context.FailCode}: {Context.FailMessage})");
				return Failed;
			}
		};
	}
}
