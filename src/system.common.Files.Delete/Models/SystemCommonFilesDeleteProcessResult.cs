/*
 * Result object returning one file binding through its File property.
 */
using CRUD.Models;
using FileBindingEntity = CRUD.Models.FileBinding.FileBindingEntity;

namespace ELTATIX.Sources.PROCESS
{
    public class SystemCommonFilesDeleteProcessResult
	    	{
	    		public FileBindingEntity File{get;set;}
	    		
		}
}
