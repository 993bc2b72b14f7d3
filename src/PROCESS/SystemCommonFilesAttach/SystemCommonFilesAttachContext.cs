/*
 * Holds the working state kept while attaching a file.
 */
using CRUD.Models.FileBinding;
using Newtonsoft.Json.Linq;

namespace ELTATIX.Sources.PROCESS
{
	public class SystemCommonFilesAttachContext
	{
        public FileBindingEntity Binding { get; set; }

		public JObject Info { get; set; }
    }
}
