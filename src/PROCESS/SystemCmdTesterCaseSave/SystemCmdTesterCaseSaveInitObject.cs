/*
 * Input for a case save: command, case name, description, case body and Front flag.
 */
namespace ELTATIX.Sources.PROCESS
{
	public class SystemCmdTesterCaseSaveInitObject
    {
        [System.ComponentModel.DataAnnotations.Required]
        public string CommandName { get; set; }
        
        [System.ComponentModel.DataAnnotations.Required]
        public string Name { get; set; }
        
        public string Description { get; set; }
        
        [System.ComponentModel.DataAnnotations.Required]
        public Newtonsoft.Json.Linq.JObject Case { get; set; }
        
        /// <summary>
        /// Nullable; both add and update store a null value as false.
        /// </summary>
        public bool? Front { get; set; }
    }
}
