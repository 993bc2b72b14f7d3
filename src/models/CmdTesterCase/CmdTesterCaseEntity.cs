/*
 * Row shape of a command tester case keyed by a long Id; the three [Required] strings match the
 * required properties in CmdTesterCaseConfig, and both timestamps may be null.
 */
using System;
using System.ComponentModel.DataAnnotations;
using CRUD.Core.Definitions;

namespace CRUD.Models.CmdTesterCase;

public class CmdTesterCaseEntity : IEntity<long>
{
    public long Id { get; set; }

    [Required]
    public string CommandName { get; set; }

    [Required]
    public string Name { get; set; }

    public string Description { get; set; }

    public bool Front { get; set; }

    [Required]
    public string Case { get; set; }

    public DateTime? CreatedAt { get; set; }

    public DateTime? UpdatedAt { get; set; }
}
