using CRUD.Core.Definitions;
using Newtonsoft.Json.Linq;
using System.ComponentModel.DataAnnotations;

namespace CRUD.Models.AdapterImage 
{
	/// <summary>
	/// Represents an adapter (e.g. service) image — what to build and how to release.
	/// </summary>
	public class AdapterImageEntity : IEntity<long>
	{
		/// <summary>
		/// Gets or sets the unique identifier.
		/// </summary>
		public long Id {get;set;}
		
		#region Properties

		/// <summary>
		/// Display name of the image.
		/// </summary>
		[Required]
		public string Name {get;set;}

		/// <summary>
		/// Registry project the image belongs to.
		/// </summary>
		[Required]
		public string Project {get;set;}

		/// <summary>
		/// Artifact kind.
		/// <br/>Bound to the <c>adapter_image_kind</c> enum which includes:
		/// <br/>	<c>docker</c> : docker
		/// <br/>	<c>nuget</c> : nuget
		/// </summary>
		[AllowedValues(new object[] { "docker", "nuget" })]
		public string Kind {get;set;}

		/// <summary>
		/// Version line: major.X.X (every X is part of the version number) gb major. Please keep patch number as X. Don&apos;t set ., and don&apos;t set x instead of X.
		/// </summary>
		public string VersionLine {get;set;}

		/// <summary>
		/// Last successfully released version.
		/// </summary>
		public string CurrentVersion {get;set;}

		/// <summary>
		/// Array holding excavation repositories and their build configuration.
		/// </summary>
		[Required]
		public JArray Repositories {get;set;}

		/// <summary>
		/// Array holding artifact types served during build (e.g. service, test, other).
		/// </summary>
		public JArray AdapterTypes {get;set;}

		/// <summary>
		/// Free-form description.
		/// </summary>
		public string Description {get;set;}

		/// <summary>
		/// Record creation timestamp.
		/// </summary>
		public DateTime? CreatedAt {get;set;}

		/// <summary>
		/// Record last-update timestamp.
		/// </summary>
		public DateTime? UpdatedAt {get;set;}		
		
		#endregion Properties
		
		/// <summary>
		/// Parameterless constructor for materializing rows, with properties set afterwards.
		/// [Required] and [AllowedValues] act only where annotations are validated, since the
		/// context drops the Required convention. Kind must be docker or nuget, as in
		/// AdapterImageConfig. Repositories and AdapterTypes are kept in jsonb columns as JSON
		/// arrays.
		/// </summary>
		public AdapterImageEntity()
		{

		}	
	}
}
