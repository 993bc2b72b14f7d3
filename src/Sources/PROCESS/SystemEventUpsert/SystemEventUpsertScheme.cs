/*
 * Data shapes for the event upsert process: the JSON-bound init object, the context that stages
 * share, and the returned result.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ELTATIX.Sources.PROCESS {
	/// <summary>
	/// With OptIn, only members marked JsonProperty take part in serialization.
	/// </summary>
	[JsonObject(MemberSerialization.OptIn)]
	public class SystemEventUpsertInitObject {
		[JsonProperty("Name")]
		public string Name { get; set; }


		[JsonProperty("Description")]
		public string Description { get; set; }


		[JsonProperty("Exposure")]
		public string Exposure { get; set; }


		/// <summary>
		/// Kept as a raw JArray and passed unchanged into both the entity and the catalog
		/// declaration.
		/// </summary>
		[JsonProperty("Properties")]
		public JArray Properties { get; set; }


		[JsonProperty("Layer")]
		public string Layer { get; set; }


	}

	public class SystemEventUpsertContext {
		public CRUD.Models.Event.EventEntity Event { get; set; }
		/// <summary>
		/// Collects catalog paths written during the run.
		/// </summary>
		public JArray Drafts { get; set; }
		public JObject Declaration { get; set; }
	}

	public class SystemEventUpsertProcessResult {
		public CRUD.Models.Event.EventEntity Event { get; set; }
		public JArray Drafts { get; set; }
	}
}
