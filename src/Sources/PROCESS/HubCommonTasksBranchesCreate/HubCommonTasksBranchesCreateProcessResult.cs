/*
 * Result whose Created and StackOn have the same names and types as the context's properties.
 */
namespace ELTATIX.Sources.PROCESS;

using ELTATIX.Common;

using SAL.Schema;

using CRUD.Models.Issue;

public class HubCommonTasksBranchesCreateProcessResult
{
	public string[] Created { get; set; }

	public long[] StackOn { get; set; }
}
