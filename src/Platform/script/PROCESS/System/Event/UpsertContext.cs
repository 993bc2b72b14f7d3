/*
 * Holds the input and working state for an event upsert: the init object carries name,
 * description, exposure, a properties array and a layer, while the context keeps a declaration,
 * the event entity and drafts.
 */
using System.ComponentModel;
using CRUD.Models.Event;
using Newtonsoft.Json.Linq;
using ELTATIX.Script.Helpers;

namespace ELTATIX.Sources.PROCESS
{
  public class SystemEventUpsertInitObject
  {
    public string Name { get; set; }
    public string Description { get; set; }
    public string Exposure { get; set; }
    public JArray Properties { get; set; }
    public string Layer { get; set; }
  }

  public class SystemEventUpsertContext
  {
    public JObject Declaration { get; set; }
    public EventEntity Event { get; set; }
    public JArray Drafts { get; set; }
  }
}
