using System.ComponentModel;
using System.Security.Cryptography;
using Autofac;
using CRUD.Core.Contract;
using CRUD.Models.EventProcessHandler;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using SAL.Schema.Filters;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;

namespace ELTATIX.Sources.PROCESS
{
	/// <summary>
	/// Both fields are Required.Always. A request that omits event or subscriptions, or sends null
	/// for either, fails deserialization.
	/// </summary>
	public class SystemWFMEventSubscriptionUpsertInitObject
	{
		[JsonProperty("event", Required = Required.Always)]
		public string Event { get; set; }
		[JsonProperty("subscriptions", Required = Required.Always)]
		public Newtonsoft.Json.Linq.JArray Subscriptions { get; set; }
	}
	/// <summary>
	/// Working state shared across stages. Existing is Required.Always, so it must be non-null
	/// whenever the context is serialized or deserialized: use an empty array when the event has no
	/// subscriptions. The other queues and lists may stay null until a stage fills them.
	/// </summary>
	public class SystemWFMEventSubscriptionUpsertContext
	{
		/// <summary><para>Существующие подписки события</para>
		/// </summary>
		[JsonProperty("existing", Required = Required.Always)]
		public CRUD.Models.EventProcessHandler.EventProcessHandlerEntity[] Existing { get; set; }
		/// <summary><para>Артефакты WFM/PROCESS с событийными триггерами события</para>
		/// </summary>
		[JsonProperty("artifacts", Required = Required.Default)]
		public Newtonsoft.Json.Linq.JArray Artifacts { get; set; }
		/// <summary><para>Подписки к созданию, оживлению и обновлению</para>
		/// </summary>
		[JsonProperty("validateQueue", Required = Required.Default)]
		public Newtonsoft.Json.Linq.JArray ValidateQueue { get; set; }
		/// <summary><para>Подписки, прошедшие проверку, к сохранению</para>
		/// </summary>
		[JsonProperty("saveQueue", Required = Required.Default)]
		public Newtonsoft.Json.Linq.JArray SaveQueue { get; set; }
		/// <summary><para>Ids к удалению: neutral/manual вне request либо путь за пределом устойчивости</para>
		/// </summary>
		[JsonProperty("removeQueue", Required = Required.Default)]
		public Newtonsoft.Json.Linq.JArray RemoveQueue { get; set; }
		/// <summary><para>Подписка в обработке валидатором</para>
		/// </summary>
		[JsonProperty("current", Required = Required.Default)]
		public Newtonsoft.Json.Linq.JObject Current { get; set; }
		/// <summary><para>{ id, sign, path } созданных</para>
		/// </summary>
		[JsonProperty("added", Required = Required.Default)]
		public Newtonsoft.Json.Linq.JArray Added { get; set; }
		/// <summary><para>{ id, sign, path } обновлённых</para>
		/// </summary>
		[JsonProperty("updated", Required = Required.Default)]
		public Newtonsoft.Json.Linq.JArray Updated { get; set; }
		/// <summary><para>{ id, sign, path } удалённых</para>
		/// </summary>
		[JsonProperty("removed", Required = Required.Default)]
		public Newtonsoft.Json.Linq.JArray Removed { get; set; }
		/// <summary><para>{ path, sign } новых черновиков</para>
		/// </summary>
		[JsonProperty("drafts", Required = Required.Default)]
		public Newtonsoft.Json.Linq.JArray Drafts { get; set; }
		/// <summary><para>Черновики, которые валидатор отбросил как колышущиеся</para>
		/// </summary>
		[JsonProperty("draftsDropped", Required = Required.Default)]
		public Newtonsoft.Json.Linq.JArray DraftsDropped { get; set; }
	}
	/// <summary>
	/// Every member is Required.Always, so each array must be set before the result is serialized,
	/// even if it is empty. A null list makes serialization throw.
	/// </summary>
	public class SystemWFMEventSubscriptionUpsertProcessResult
	{
		/// <summary><para>Имя события из тела запроса — ответ адресован по нему</para>
		/// </summary>
		[JsonProperty("event", Required = Required.Always)]
		public string Event { get; set; }
		/// <summary><para>{ event, method, process, template, file, path, query }</para>
		/// </summary>
		[JsonProperty("added", Required = Required.Always)]
		public Newtonsoft.Json.Linq.JArray Added { get; set; }
		/// <summary><para>{ event, method, process, template, file, path, query }</para>
		/// </summary>
		[JsonProperty("updated", Required = Required.Always)]
		public Newtonsoft.Json.Linq.JArray Updated { get; set; }
		/// <summary><para>{ event, method, process, template, file, path, query }</para>
		/// </summary>
		[JsonProperty("removed", Required = Required.Always)]
		public Newtonsoft.Json.Linq.JArray Removed { get; set; }
		/// <summary><para>{ process, path }</para>
		/// </summary>
		[JsonProperty("drafts", Required = Required.Always)]
		public Newtonsoft.Json.Linq.JArray Drafts { get; set; }
		/// <summary><para>{ path }</para>
		/// </summary>
		[JsonProperty("draftsDropped", Required = Required.Always)]
		public Newtonsoft.Json.Linq.JArray DraftsDropped { get; set; }
	}
	/// <summary>
	/// Error codes for this process. Each value equals its member name and is the code string
	/// passed into errors, so changing a value changes what callers receive.
	/// </summary>
	public class SystemWFMEventSubscriptionUpsertErrors
	{
		/// <summary><para>Процесс подписан на событие дважды</para>
		/// </summary>
		[Description("Процесс подписан на событие дважды")]
		public const string DuplicateSubscription = "DuplicateSubscription";
		/// <summary><para>Подписка закоммичена в git — удаляется в разделе «Артефакты»</para>
		/// </summary>
		[Description("Подписка закоммичена в git — удаляется в разделе «Артефакты»")]
		public const string SubscriptionCommitted = "SubscriptionCommitted";
		/// <summary><para>Подписка не проходит проверку работника (событие, условие по телу)</para>
		/// </summary>
		[Description("Подписка не проходит проверку работника (событие, условие по телу)")]
		public const string SubscriptionInvalid = "SubscriptionInvalid";
		/// <summary><para>Подписка не собралась — проверка артефакта отказала</para>
		/// </summary>
		[Description("Подписка не собралась — проверка артефакта отказала")]
		public const string SubscriptionUpsertFailed = "SubscriptionUpsertFailed";
		/// <summary><para>Процесса нет среди артефактов WFM/PROCESS</para>
		/// </summary>
		[Description("Процесса нет среди артефактов WFM/PROCESS")]
		public const string ProcessNotFound = "ProcessNotFound";
	}
}
