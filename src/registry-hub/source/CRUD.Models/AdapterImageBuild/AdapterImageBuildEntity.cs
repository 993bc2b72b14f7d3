using CRUD.Core.Definitions;
using Newtonsoft.Json.Linq;
using System.ComponentModel.DataAnnotations;

namespace CRUD.Models.AdapterImageBuild 
{
	/// <summary>
	/// Represents a build.
	/// </summary>
	public class AdapterImageBuildEntity : IEntity<long>
	{
		/// <summary>
		/// Gets or sets the unique identifier.
		/// </summary>
		public long Id {get;set;}
		
		#region Properties

		/// <summary>
		/// Docker image name in <c>registry/org/name</c> format.
		/// </summary>
		[Required]
		public string Image {get;set;}

		/// <summary>
		/// Resolved semver version.
		/// </summary>
		public string Version {get;set;}

		/// <summary>
		/// Associated background issue, if any.
		/// </summary>
		public long? IssueId {get;set;}

		/// <summary>
		/// Excavator branch that was built from.
		/// </summary>
		public string Branch {get;set;}

		/// <summary>
		/// Array holding key/value pairs that represent references by type.
		/// </summary>
		public JArray Refs {get;set;}
		
		/// <summary>
		/// Current status.
		/// <br/>Bound to the <c>adapter_image_build_status</c> enum which includes:
		/// <br/>	<c>building</c> : 
		/// <br/>	<c>built</c> : 
		/// <br/>	<c>failed</c> : 
		/// </summary>
		[Required]
		[AllowedValues(new object[] { "building", "built", "failed" })]
		public string Status {get;set;}

		/// <summary>
		/// Failure message.
		/// </summary>
		public string Error {get;set;}

		/// <summary>
		/// Log file name under the excavator's logs directory.
		/// </summary>
		public string LogName {get;set;}

		/// <summary>
		/// Process executing the build — used for kill/audit.
		/// </summary>
		public long? ProcessId {get;set;}

		/// <summary>
		/// Authorization under which the build was triggered.
		/// </summary>
		public long? AuthId {get;set;}

		/// <summary>
		/// Completion timestamp.
		/// </summary>
		public DateTime? BuiltAt {get;set;}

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
		/// Parameterless constructor for materializing rows. Status must be building, built or
		/// failed. The table is tied to these values through AdapterImageBuildConfig, and
		/// AllowedValues acts only where annotations are validated. Refs is a jsonb array. BuiltAt,
		/// CreatedAt and UpdatedAt pass through ToUtc on every read and write.
		/// </summary>
		public AdapterImageBuildEntity()
		{

		}	
	}
}
