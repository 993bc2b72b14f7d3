/*
 * Init and context shapes for creating a release branch: a project id, a new branch name, and the
 * source branch From.
 */
using Newtonsoft.Json.Linq;

namespace ELTATIX.Sources.PROCESS
{
    #region Init & Context
	public class HubReleasesBranchesCreateInitObject
    {
        public long ProjectId { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Исходная ветка.
        /// </summary>
        public string From { get; set; }
    } 

	public class HubReleasesBranchesCreateContext
	{
        public string Name { get; set; }
        /// <summary>
        /// Unlike the typed fields, Layers is kept as a raw JSON array.
        /// </summary>
        public JArray Layers { get; set; }

        public string From { get; set; }
	} 
    #endregion 
}
