/*
 * Row shape for an adapter repository keyed by a long Id. Name, Repo and MainBranch carry
 * [Required], and both timestamps may be null.
 */
using CRUD.Core.Definitions;
using System;
using System.ComponentModel.DataAnnotations;

namespace CRUD.Models.AdapterRepository;

public class AdapterRepositoryEntity : IEntity<long>
{
    public long Id { get; set; }

    [Required]
    public string Name { get; set; }

    [Required]
    public string Repo { get; set; }

    [Required]
    public string MainBranch { get; set; }
    public string Path { get; set; }
    public string Description { get; set; }
    public DateTime? CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
}
