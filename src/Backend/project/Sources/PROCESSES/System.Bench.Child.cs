/*
 * Runs the child process of the load benchmark. It looks up the first BenchRecord whose Id equals
 * the input Id and returns that record's Touched value. Control goes Start, then RecordGet, then
 * Success. The CRUD result is copied into Context.Touched, and Success reads it from there.
 */
using Newtonsoft.Json.Linq;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;
using static ELTATIX.Script.Helpers.QB;
namespace ELTATIX.Sources.PROCESS;

public class SystemBenchChildInitObject
{
    /// <summary>
    /// Key of the BenchRecord to read, matched with an Equal condition.
    /// </summary>
    public long Id { get; set; }
}

public class SystemBenchChildContext
{
    /// <summary>
    /// Filled from the record found by RecordGet, then echoed in the Success data.
    /// </summary>
    public int Touched { get; set; }
}

public class SystemBenchChildProcessResult
{
}

/// <summary>
/// Дочерний процесс задачи нагрузочного бенчмарка: читает запись и возвращает её Touched.
/// </summary>
[Process("System.Bench.Child")]
public class SystemBenchChild : BaseTypedProcess<SystemBenchChildInitObject, SystemBenchChildContext, SystemBenchChildProcessResult>, IProcessScript
{
    #region Constructors

    public SystemBenchChild(JToken initObject, JObject session)
        : base(initObject, session)
    {
    }

    #endregion

    #region Properties

    public override string Layer => "system";

    #endregion

    #region Definitions

    public StartDefinition Start()
    {
        return new StartDefinition("Start")
        {
            GetNextStage = () => RecordGet
        };
    }

    public EndDefinition Failed()
    {
        return new EndDefinition("Failed")
        {
            GetData = stage => FailedResult(Error)
        };
    }

    public EndDefinition Success()
    {
        return new EndDefinition("Success")
        {
            GetData = stage => SuccessResult(new
            {
                Touched = Context.Touched
            })
        };
    }

    /// <summary>Читает запись BenchRecord по Id из входных данных.</summary>
    public CRUDDefinition RecordGet()
    {
        return new CRUDDefinition("Читаем запись", "BenchRecord", "QueryFilterFirst")
        {
            GetData = stage => new
            {
                Filter = Filter("And", Condition("long", "Id", "Equal", InitObject.Id))
            },
            GetNextStage = () =>
            {
                // The value is read from Result["Model"], which holds the matched record, and cast
                // to int.
                Context.Touched = (int)Result["Model"]["Touched"]!;

                return Success;
            }
        };
    }

    /// <summary>
    /// The IProcessScript members pass each call to the base implementation.
    /// </summary>
    JObject IProcessScript.GetContext()
    {
        return GetContext();
    }

    JObject IProcessScript.GetSession()
    {
        return GetSession();
    }

    void IProcessScript.Clear()
    {
        Clear();
    }

    void IProcessScript.SetResult(StageResult result)
    {
        SetResult(result);
    }

    void IProcessScript.SetContext(JObject context)
    {
        SetContext(context);
    }

    void IProcessScript.SetSession(JObject session)
    {
        SetSession(session);
    }

    #endregion
}
