#pragma warning disable CS1591
#pragma warning disable CS8632

using ELTATIX.Script.Helpers;

namespace ELTATIX.Sources.PROCESS;

/// <summary>
/// Входной объект процесса SystemCRUDModelsQueryPage
/// </summary>
public class SystemCRUDModelsQueryPageInitObject
{
    /// <summary>
    /// Код модели
    /// </summary>
    public string Model {get; set;}
    /// <summary>
    /// Лимит записей на страницу
    /// </summary>
    public int? Limit {get; set;}
    /// <summary>
    /// Смещение
    /// </summary>
    public int? Offset {get; set;}
    /// <summary>
    /// Строка поиска по текстовым колонкам
    /// </summary>
    public string Search {get; set;}
    /// <summary>
    /// Колонка сортировки
    /// </summary>
    public string SortCol {get; set;}
    /// <summary>
    /// Направление сортировки (asc|desc)
    /// </summary>
    public string SortDir {get; set;}
    /// <summary>
    /// Основной фильтр — SAL FilterNode
    /// </summary>
    public SAL.Schema.Filters.FilterNode Filter {get; set;}
}

/// <summary>
/// Контекст процесса SystemCRUDModelsQueryPage
/// </summary>
public class SystemCRUDModelsQueryPageContext
{
    /// <summary>
    /// Конфигурация модели
    /// </summary>
    public Newtonsoft.Json.Linq.JObject Config {get; set;}
    /// <summary>
    /// Результат CRUD
    /// </summary>
    public Newtonsoft.Json.Linq.JObject Result {get; set;}
}

/// <summary>
/// Результат процесса SystemCRUDModelsQueryPage
/// </summary>
public class SystemCRUDModelsQueryPageProcessResult : Newtonsoft.Json.Linq.JObject
{
}

[ELTATIX.Common.Definitions.Process.Process("System.CRUD.Models.QueryPage")]
public class SystemCRUDModelsQueryPage : ELTATIX.Common.Definitions.Process.BaseTypedProcess<SystemCRUDModelsQueryPageInitObject, SystemCRUDModelsQueryPageContext, SystemCRUDModelsQueryPageProcessResult>, ELTATIX.Common.Definitions.Process.IProcessScript
{
    public SystemCRUDModelsQueryPage(Newtonsoft.Json.Linq.JToken initObject, Newtonsoft.Json.Linq.JObject session) : base(initObject, session)
    {
    }

    public override string Layer => "system";

    public ELTATIX.Common.Definitions.Stages.Definitions.StartDefinition Start()
    {
        var stage = new ELTATIX.Common.Definitions.Stages.Definitions.StartDefinition("Start");

        stage.GetNextStage = () => Config;

        return stage;
    }

    public ELTATIX.Common.Definitions.Stages.Definitions.EndDefinition Failed()
    {
        var stage = new ELTATIX.Common.Definitions.Stages.Definitions.EndDefinition("Failed");

        stage.GetData = (stage) => FailedResult(Error);

        return stage;
    }

    public ELTATIX.Common.Definitions.Stages.Definitions.EndDefinition Success()
    {
        var stage = new ELTATIX.Common.Definitions.Stages.Definitions.EndDefinition("Success");

        stage.GetData = (stage) => SuccessResult(Context.Result.As<SystemCRUDModelsQueryPageProcessResult>());

        return stage;
    }

    public ELTATIX.Common.Definitions.Stages.Definitions.CRUDDefinition Config()
    {
        var stage = new ELTATIX.Common.Definitions.Stages.Definitions.CRUDDefinition("Config");

        stage.GetData = (stage) =>
        {
            stage.Model = InitObject.Model;
            stage.Action = "Config";
            return new {};
        };

        stage.GetNextStage = () =>
        {
            Context.Config = Result.ToObject<Newtonsoft.Json.Linq.JObject>();
            return QueryPage;
        };

        return stage;
    }

    public ELTATIX.Common.Definitions.Stages.Definitions.CRUDDefinition QueryPage()
    {
        var stage = new ELTATIX.Common.Definitions.Stages.Definitions.CRUDDefinition("QueryPage");

        stage.GetData = (stage) =>
        {
            stage.Model = InitObject.Model;
            stage.Action = "QueryFilter";
            var limit = InitObject.Limit ?? 25;
            var offset = InitObject.Offset ?? 0;
            var search = InitObject.Search;
            var sortCol = InitObject.SortCol;
            var sortDir = InitObject.SortDir;
            var propsArr = Context.Config["Properties"];
            var props = propsArr.ToObject<SAL.Schema.PropertyConfig[]>();
            var validSortCol = props.Any(p => p.Name == sortCol) ? sortCol : (string)Context.Config["KeyName"];
            var isDesc = string.Equals(sortDir, "desc", StringComparison.OrdinalIgnoreCase);
            var conditions = new System.Collections.Generic.List<Newtonsoft.Json.Linq.JObject>();
            if (InitObject.Filter != null)
            {
                conditions.Add(Newtonsoft.Json.Linq.JObject.FromObject(InitObject.Filter, Newtonsoft.Json.JsonSerializer.Create(new Newtonsoft.Json.JsonSerializerSettings { Converters = { new Newtonsoft.Json.Converters.StringEnumConverter() } })));
            }
            if (!string.IsNullOrWhiteSpace(search))
            {
                var textProps = props.Where(p => p.Type == "string").ToArray();
                if (textProps.Length > 0)
                {
                    var textConds = textProps.Select(p => (object)ELTATIX.Script.Helpers.QB.Condition(ELTATIX.Script.Helpers.PropertyTypes.Text, p.Name, SAL.Schema.Filters.CompareOperator.Contains, search)).ToArray();
                    conditions.Add(ELTATIX.Script.Helpers.QB.Filter(SAL.Schema.Filters.ConditionOperator.Or, textConds));
                }
            }
            Newtonsoft.Json.Linq.JObject filter = conditions.Count switch { 0 => null, 1 => conditions[0], _ => new Newtonsoft.Json.Linq.JObject { ["Operator"] = "And", ["Conditions"] = new Newtonsoft.Json.Linq.JArray(conditions) } };
            var orderBy = ELTATIX.Script.Helpers.QB.OrderBy(validSortCol, isDesc);
            var data = new Newtonsoft.Json.Linq.JObject { ["Limit"] = limit, ["Offset"] = offset, ["OrderBy"] = orderBy };
            if (filter != null) data["Filter"] = filter;
            return data;
        };

        stage.GetNextStage = () =>
        {
            Context.Result = (Newtonsoft.Json.Linq.JObject)Result;
            return Success;
        };

        stage.GetNextErrorStage = () =>
        {
            return Failed;
        };

        return stage;
    }

    Newtonsoft.Json.Linq.JObject ELTATIX.Common.Definitions.Process.IProcessScript.GetContext()
    {
        return GetContext();
    }

    Newtonsoft.Json.Linq.JObject ELTATIX.Common.Definitions.Process.IProcessScript.GetSession()
    {
        return GetSession();
    }

    void ELTATIX.Common.Definitions.Process.IProcessScript.Clear()
    {
        Clear();
    }

    void ELTATIX.Common.Definitions.Process.IProcessScript.SetResult(ELTATIX.Common.Definitions.Process.StageResult result)
    {
        SetResult(result);
    }

    void ELTATIX.Common.Definitions.Process.IProcessScript.SetContext(Newtonsoft.Json.Linq.JObject context)
    {
        SetContext(context);
    }

    void ELTATIX.Common.Definitions.Process.IProcessScript.SetSession(Newtonsoft.Json.Linq.JObject session)
    {
        SetSession(session);
    }
}
