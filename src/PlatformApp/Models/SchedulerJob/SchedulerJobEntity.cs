using CRUD.Core.Definitions;
using Newtonsoft.Json.Linq;
using System.ComponentModel.DataAnnotations;

namespace CRUD.Models.SchedulerJob;

public class SchedulerJobEntity : IEntity<long>
{
    public long Id { get; set; }

    /// <summary>
    /// EF ignores this because the convention is removed; IsRequired in SchedulerJobConfig applies
    /// instead.
    /// </summary>
    [Required]
    public string Name { get; set; }

    [Required]
    public string Process { get; set; }

    public string Cron { get; set; }

    public bool Enabled { get; set; }

    public JObject? Retry { get; set; }
}
