/*
 * Declares the FileNotFound error code with a human-readable description.
 */
using System.ComponentModel;

namespace ELTATIX.Sources.PROCESS
{
    public class SystemCommonFilesDeleteErrors
	    	{
		[Description("Файла нет или он уже удалён")]
		public const string FileNotFound = "FileNotFound";
	}
}
