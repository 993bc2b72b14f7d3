/*
 * Output of a case save: case id, created flag and adapter type.
 */
namespace ELTATIX.Sources.PROCESS
{
	public class SystemCmdTesterCaseSaveProcessResult
    {
        public long? CaseId { get; set; }
        
        public bool Created { get; set; }
        
        public string AdapterType { get; set; }
    }
}
