/*
 * Runs the cleanup process of the load benchmark. It removes BenchRecord rows with a single
 * DeleteAll CRUD operation. It takes no input, keeps no context and returns an empty object on
 * success. If the delete fails, it goes to Failed, which returns the stored Error.
 */
using Newtonsoft.Json.Linq;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;
namespace ELTATIX.Sources.PROCESS;

public class SystemBenchCleanupInitObject
{
}

public class SystemBenchCleanupContext
{
}

public class SystemBenchCleanupProcessResult
{
}

/// <summary>
/// Процесс очистки данных нагрузочного бенчмарка: удаляет все записи BenchRecord.
/// </summary>
[Process("System.Bench.Cleanup")]
public class SystemBenchCleanup : BaseTypedProcess<SystemBenchCleanupInitObject, SystemBenchCleanupContext, SystemBenchCleanupProcessResult>, IProcessScript
{
    #region Constructors

    public SystemBenchCleanup(JToken initObject, JObject session)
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
            GetNextStage = () => RecordsDeleteAll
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
            GetData = stage => SuccessResult(new { })
        };
    }

    /// <summary>Массовый DeleteAll всех записей бенча.</summary>
    public CRUDDefinition RecordsDeleteAll()
    {
        return new CRUDDefinition("Удаляем все записи бенча", "BenchRecord", "DeleteAll")
        {
            GetData = stage => new { },
            GetNextStage = () => Success,
            GetNextErrorStage = () => Failed
        };
    }

    /// <summary>
    /// The explicit IProcessScript members forward to the matching base methods.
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
