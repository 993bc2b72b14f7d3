/*
 * Holds one project_layers row: a long Id, two required long ids and two nullable timestamps,
 * matching the properties in ProjectLayerConfig.
 */
using CRUD.Core.Definitions;
using System;
using System.ComponentModel.DataAnnotations;

namespace CRUD.Models.ProjectLayer;

public class ProjectLayerEntity : IEntity<long>
{
    public long Id { get; set; }
    [Required]
    public long ProjectId { get; set; }
    [Required]
    public long LayerId { get; set; }
    public DateTime? CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
}
