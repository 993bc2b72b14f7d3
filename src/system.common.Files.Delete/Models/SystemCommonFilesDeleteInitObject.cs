/*
 * Input carrying the id of the file; FileId is marked Required by data annotations.
 */
using System.ComponentModel.DataAnnotations;
using CRUD.Models;
using FileBindingEntity = CRUD.Models.FileBinding.FileBindingEntity;

namespace ELTATIX.Sources.PROCESS
{

		
		public class SystemCommonFilesDeleteInitObject
		{

			[Required]
			public string FileId {get;set;}
		}
}
