/*
 * Row shape for bench records, keyed by a long Id. The property set matches BenchRecordConfig.
 */
using CRUD.Core.Definitions;
using System.ComponentModel.DataAnnotations;

namespace CRUD.Models.BenchRecord
{
    public class BenchRecordEntity : IEntity<long>
    {
        public long Id { get; set; }

        /// <summary>
        /// The context removes the convention that reads this attribute, so it does not shape the
        /// EF model.
        /// </summary>
        [Required]
        public string Tag { get; set; }

        [Required]
        public long Seq { get; set; }

        public string Payload { get; set; }

        [Required]
        public int Touched { get; set; }

        public System.DateTime? CreatedAt { get; set; }

        public System.DateTime? UpdatedAt { get; set; }
    }
}
