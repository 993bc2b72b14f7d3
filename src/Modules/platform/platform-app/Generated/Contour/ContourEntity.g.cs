using System;
using SAL.CRUD.Core.Definitions;
using Microsoft.EntityFrameworkCore;

namespace CRUD.Contour
{
    /// <summary>
    /// Сущность модели Contour.
    /// </summary>
    public class ContourEntity : IEntity<long>
    {
        /// <summary>
        /// Id
        /// </summary>
        public long Id { get; set; }

        /// <summary>
        /// ProjectId ( обязательное поле )
        /// </summary>
        public long ProjectId { get; set; }

        /// <summary>
        /// ServerId ( обязательное поле )
        /// </summary>
        public long ServerId { get; set; }

        /// <summary>
        /// Name ( обязательное поле )
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Domain ( обязательное поле )
        /// </summary>
        public string Domain { get; set; }

        /// <summary>
        /// Mode ( обязательное поле )
        /// </summary>
        public string Mode { get; set; }

        /// <summary>
        /// Branch
        /// </summary>
        public string Branch { get; set; }

        /// <summary>
        /// AppVersion
        /// </summary>
        public string AppVersion { get; set; }

        /// <summary>
        /// Status ( обязательное поле )
        /// </summary>
        public string Status { get; set; }

        /// <summary>
        /// CreatedAt
        /// </summary>
        public DateTime? CreatedAt { get; set; }

        /// <summary>
        /// UpdatedAt
        /// </summary>
        public DateTime? UpdatedAt { get; set; }
    }
}
