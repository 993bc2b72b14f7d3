/*
 * Maps one crud_run row: long Id, the job id, scheduled, start and finish times, status, attempt
 * count, a reason and JSON error and result payloads.
 */
using CRUD.Core.Definitions;
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;
using System;
using Newtonsoft.Json.Linq;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using SAL.Abstractions;
using CRUD.Core.Implementations;
using Npgsql;
namespace CRUD.Models.SchedulerRun
{
    public class SchedulerRunEntity : IEntity<long>
    {
        public long Id { get; set; }
        [Required]
        public long Job_Id { get; set; }
        [Required]
        public DateTime Scheduled_At { get; set; }
        public DateTime? Started_At { get; set; }
        public DateTime? Finished_At { get; set; }
        /// <summary>
        /// SchedulerRunContext removes the EF convention that reads [Required], so the attribute
        /// does not shape that context's model.
        /// </summary>
        [Required]
        [AllowedValues("pending", "running", "retry-wait", "succeeded", "failed", "cancelled")]
        public string Status { get; set; }
        [Required]
        public int Attempts { get; set; }
        public JObject Last_Error { get; set; }
        public JObject Result { get; set; }
        public string Reason { get; set; }
    }
}
