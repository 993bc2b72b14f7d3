/*
 * Output of file attaching: the resulting file binding.
 */
using CRUD.Models.FileBinding;

namespace ELTATIX.Sources.PROCESS
{
	public class SystemCommonFilesAttachProcessResult
	{
		public FileBindingEntity File { get; set; }
	}
} 
