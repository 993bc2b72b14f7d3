/*
 * Row shape for crud_attempt, keyed by a long Id. Each attempt has a run, a number, a start time
 * and a status of running, succeeded, failed or lost. The process, the finish time and the JSON
 * Error object may be absent.
 */
using CRUD.Core.Definitions;
using Newtonsoft.Json.Linq;
using System;
using System.ComponentModel.DataAnnotations;

namespace CRUD.Models.SchedulerAttempt
{
    public class SchedulerAttemptEntity : IEntity<long>
    {
        public long Id { get; set; }

        [Required]
        public long Run_Id { get; set; }

        [Required]
        public int Number { get; set; }

        public long? Process_Id { get; set; }

        [Required]
        public DateTime Started_At { get; set; }

        public DateTime? Finished_At { get; set; }

        [Required]
        [AllowedValues("running", "succeeded", "failed", "lost")]
        public string Status { get; set; }

        public JObject? Error { get; set; }
    }
}
