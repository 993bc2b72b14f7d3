/*
 * Defines what an event upsert returns, an event entity plus a draft array, and its two error
 * codes: a declaration failing the catalog check, and a catalog save refused by the artifact
 * check.
 */
using System.ComponentModel;
using CRUD.Models.Event;
using Newtonsoft.Json.Linq;
using ELTATIX.Script.Helpers;

namespace ELTATIX.Sources.PROCESS
{
  public class SystemEventUpsertProcessResult
  {
    public EventEntity Event { get; set; }
    public JArray Drafts { get; set; }
  }

  public class SystemEventUpsertErrors
  {
    [Description("Объявление события не проходит проверку каталога")]
    public const string EventInvalid = "EventInvalid";

    [Description("Каталог событий не сохранился — проверка артефакта отказала")]
    public const string EventUpsertFailed = "EventUpsertFailed";
  }
}
