/*
 * Input for attaching a file: the file id and a reference.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace ELTATIX.Sources.PROCESS
{
	public class SystemCommonFilesAttachInitObject
	{
		[Required]
		public String FileId { get; set; }

		[Required]
		public String Ref { get; set; }
	}
}
