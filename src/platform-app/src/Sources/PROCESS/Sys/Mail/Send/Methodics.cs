/*
 * Holds the data for sending mail, with no behavior of its own. The input names a recipient and a
 * template and carries JSON data plus optional wait and retry settings. The context gathers the
 * template, subject, HTML and text bodies, log and run ids, a mail id, a waited flag and failure
 * details, and the result carries nothing.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;


using CRUD.Models.MailLog;
using CRUD.Models.MailTemplate;
using System.Security.Policy;
using System.Net.Http.Headers;
using System.Runtime.InteropServices.JavaScript;

namespace ELTATIX.Sources.PROCESS
{
	public class SystemMailSendInitObject {
		public string To { get; set; }
		public string Template { get; set; }
		public Newtonsoft.Json.Linq.JObject Data { get; set; }
		/// <summary>
		/// Nullable, so a wait setting left unset stays distinct from an explicit false.
		/// </summary>
		public bool? Wait { get; set; }
		public Newtonsoft.Json.Linq.JObject Retry { get; set; }
	}

	public class SystemMailSendContext {
		public MailTemplateEntity Template { get; set; }
		public string Subject { get; set; }
		public string Html { get; set; }
		public string Text { get; set; }
		public long MailLogId { get; set; }
		public long RunId { get; set; }
		public string MailId { get; set; }
		public bool Waited { get; set; }
		public string FailCode { get; set; }
		public string FailMessage { get; set; }
	}

	public class SystemMailSendProcessResult { }

}
