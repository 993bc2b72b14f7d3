using System.ComponentModel.DataAnnotations;

namespace ELTATIX.Sources.PROCESS
{
    /// <summary>
    /// Launch contract of the build process (hub-stage init step): the candidate release to build.
    /// </summary>
    public class HubCommonReleasesBuildInitObject
    {
        /// <summary>Existing candidate release to acquire and drive through the lifecycle when the build finishes.</summary>
        [Required]
        public long ReleaseId { get; set; }
    }
}
