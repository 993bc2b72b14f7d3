using Newtonsoft.Json.Linq;
using ProcessHandler.Core;
using SAL.Abstractions;
using SAL.Schema;
using ELTATIX.Sources.PROCESS;
using Npgsql;
using System.Data.Common;
using System.Dynamic;
using Newtonsoft.Json;
using CRUD.Core;
using System.Net.Mail;

namespace ELTATIX.Sources.PROCESS
{
/// <summary>
/// Входные данные для обработки
/// </summary>
public class SystemWFMAPIGetRelatedDataInitObject
{
    /// <summary>
    /// метод который требует данные
    /// </summary>
    public string MethodName { get; set; }
}

/// <summary>
/// Результат обработки
/// </summary>
public class SystemWFMAPIGetRelatedDataProcessResult
{
    /// <summary>
    /// Массив ролей с требуемой дэмо-информацией 
    /// </summary>
    public JArray Roles { get; set; }
    /// <summary>
    /// Массив прав в ролях
    /// </summary>
    public JArray PermissionRoles { get; set; }
    /// <summary>
    /// Ролевая модель
    /// </summary>
    public JArray Catalogs { get; set; }
    /// <summary>
    /// Каталог тестируемой задачи
    /// </summary>
    public string Catalog { get; set; }
    /// <summary>
    /// Параметры дейсттвия
    /// </summary>
    public JArray CommandDTO { get; set; }
    /// <summary>
    /// Возврат результата
    /// </summary>
    public JArray ResultDTO { get; set; }
    /// <summary>
    /// ошибки
    /// </summary>
    public JArray ErrorsDTO { get; set; }
    /// <summary>
    /// Unlike the other collections in this result, this is a JObject, so its entries are keyed by
    /// property name rather than held in order.
    /// </summary>
    public JObject Channels { get; set; }
    public string HandlerType { get; set; }

    /// <summary>
    /// Both save flags are nullable, so a result can leave either one unset; null stays distinct
    /// from false for whatever reads them.
    /// </summary>
    public bool? SaveManual { get; set; }
    public bool? SaveCompleted { get; set; }
}

}
#pragma warning restore
