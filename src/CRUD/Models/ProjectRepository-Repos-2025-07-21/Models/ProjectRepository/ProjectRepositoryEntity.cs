/*
 * Row type for project_repositories: a long Id, a required ProjectId and RepositoryId, and
 * nullable creation and update times.
 */
using CRUD.Core.Definitions;
using System;
using System.ComponentModel.DataAnnotations;

namespace CRUD.Models.ProjectRepository;

public class ProjectRepositoryEntity : IEntity<long>
{
    public long Id { get; set; }
    [Required]
    public long ProjectId { get; set; }
    [Required]
    public long RepositoryId { get; set; }
    public DateTime? CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
}
