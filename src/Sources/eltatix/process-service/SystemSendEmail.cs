/*
 * Defines three data classes with no behaviour: email settings holding JSON arrays and a JSON
 * object, a context for a template, subject and message bodies, and an empty result type.
 */
using NodeObject = Newtonsoft.Json.Linq.JObject;
using NodeArray = Newtonsoft.Json.Linq.JArray;

namespace ELTATIX.Sources.PROCESS;
public class SystemSendEmailInitObject
{
    public string NameOfEmailTemplate { get; set; }
    public string FromAddress { get; set; }
    public NodeArray AddressesTo { get; set; }
    public NodeArray Attachments { get; set; }
    public NodeArray S3Attachments { get; set; }
    public NodeObject FieldNames { get; set; }
}

public class SystemSendEmailContext
{
    /// <summary>
    /// Declared dynamic, so any member used on it is resolved only at run time.
    /// </summary>
    public dynamic EmailTemplate { get; set; }
    public NodeObject Common { get; set; }
    public string Subject { get; set; }
    public string HtmlMessage { get; set; }
    public string Message { get; set; }
}

public class SystemSendEmailProcessResult
{

}
