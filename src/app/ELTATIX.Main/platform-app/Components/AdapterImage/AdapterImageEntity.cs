/*
 * Maps one row of the adapter_image table for Dapper.Contrib, with Id as the key, and carries two
 * maps keyed by property name.
 */
using Dapper.Contrib.Extensions;

using System.Text.Json;

namespace CRUD.Models.AdapterImage;

[Table("adapter_image")]
public record AdapterImageEntity
{
    [Key]
    public long Id { get; set; }

    public string Name { get; set; }

    public string Project { get; set; }

    public string Kind { get; set; }

    public string VersionLine { get; set; }

    public string CurrentVersion { get; set; }

    /// <summary>
    /// Repositories and AdapterTypes are held as strings in the row, while the model config
    /// declares them as arrays.
    /// </summary>
    public string Repositories { get; set; }

    public string AdapterTypes { get; set; }

    public string Description { get; set; }

    public DateTime CreatedAt { get; set; }

    public DateTime UpdatedAt { get; set; }

    /// <summary>
    /// Maps property names to snake_case column names. Only eight properties have an entry, so
    /// Repositories, AdapterTypes and Description have none, and the map is built fresh on each
    /// read.
    /// </summary>
    public static ListSortDirectionMap SortMap => new ListSortDirectionMap
    {
        [nameof(Id)] = "id",

        [nameof(Name)] = "name",

        [nameof(Project)] = "project",

        [nameof(Kind)] = "kind",

        [nameof(VersionLine)] = "version_line",

        [nameof(CurrentVersion)] = "current_version",

        [nameof(CreatedAt)] = "created_at",

        [nameof(UpdatedAt)] = "updated_at"
    };

    /// <summary>
    /// Maps each of the eleven properties to the same name.
    /// </summary>
    public static Dictionary<string, string> ConfigMap => new Dictionary<string, string>
    {
        [nameof(Id)] = "Id",

        [nameof(Name)] = "Name",

        [nameof(Project)] = "Project",

        [nameof(Kind)] = "Kind",

        [nameof(VersionLine)] = "VersionLine",

        [nameof(CurrentVersion)] = "CurrentVersion",

        [nameof(Repositories)] = "Repositories",

        [nameof(AdapterTypes)] = "AdapterTypes",

        [nameof(Description)] = "Description",

        [nameof(CreatedAt)] = "CreatedAt",

        [nameof(UpdatedAt)] = "UpdatedAt"
    };
}
