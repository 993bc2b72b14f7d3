/*
 * State object holding one file binding, readable and replaceable through Binding.
 */
using CRUD.Models;
using FileBindingEntity = CRUD.Models.FileBinding.FileBindingEntity;

namespace ELTATIX.Sources.PROCESS
{
    public class SystemCommonFilesDeleteContext
	    	{
	    		public FileBindingEntity Binding{get;set;}
	    		
		}
}
