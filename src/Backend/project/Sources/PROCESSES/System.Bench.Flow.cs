/*
 * Types for the benchmark flow process: input tag, sequence and payload, plus context with a
 * record Id and Touched.
 */
namespace ELTATIX.Sources.PROCESS;

public class SystemBenchFlowInitObject
{
    public string Tag { get; set; }

    public long Seq { get; set; }

    public string Payload { get; set; }
}

public class SystemBenchFlowContext
{
    public long Id { get; set; }

    public int Touched { get; set; }
}

public class SystemBenchFlowProcessResult
{
}
