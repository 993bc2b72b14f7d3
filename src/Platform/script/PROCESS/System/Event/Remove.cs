/*
 * Removes an event by name through a chain of stages, refusing whenever something still depends on
 * it. First it reads the event's catalog rows and stops if any came from git, then it stops while
 * any process subscribes to the event or publishes it. If those checks pass, it deletes the event
 * record when one exists and removes a leftover draft catalog row when one was seen. Stages share
 * state through Context: CatalogDraft, set first, picks the last step; Event, found by the lookup,
 * feeds the delete. Every refusal stores Error and routes to Failed.
 */
using System;
using System.Linq;
using CRUD.Core.Contract;
using CRUD.Models.Artifact;
using CRUD.Models.EventProcessHandler;
using CRUD.Models.Event;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;
using ELTATIX.Script.Helpers;

namespace ELTATIX.Sources.PROCESS
{
  [Process("System.Event.Remove")]
  public class SystemEventRemove : BaseTypedProcess<SystemEventRemoveInitObject, SystemEventRemoveContext, SystemEventRemoveProcessResult>, IProcessScript
  {
    public SystemEventRemove(Newtonsoft.Json.Linq.JToken initObject, Newtonsoft.Json.Linq.JObject session)
      : base(initObject, session)
    {
    }

    // удаление — системная операция
    public override string Layer => "system";

    public ELTATIX.Common.Definitions.Stages.Definitions.StartDefinition Start() =>
      new StartDefinition("Start") { GetNextStage = () => CatalogRowsGet };

    public ELTATIX.Common.Definitions.Stages.Definitions.EndDefinition Failed() =>
      new EndDefinition("Failed") { GetData = (stage) => FailedResult(Error) };

    /// <summary>
    /// CatalogDraftDeleted reuses the CatalogDraft flag. This works because every path with that
    /// flag set passes through CatalogDraftDelete before reaching Success. For example, a
    /// draft-only event ends with RecordDeleted false and CatalogDraftDeleted true.
    /// </summary>
    public ELTATIX.Common.Definitions.Stages.Definitions.EndDefinition Success() =>
      new EndDefinition("Success") { GetData = (stage) => SuccessResult(new SystemEventRemoveProcessResult
      {
        Name = InitObject.Name,
        RecordDeleted = Context.RecordDeleted,
        CatalogDraftDeleted = Context.CatalogDraft
      }) };

    // ── строки каталога: из git — отказ; draft-остаток — снять вместе с записью (η₃)
    public ELTATIX.Common.Definitions.Stages.Definitions.CRUDQuery<ArtifactEntity> CatalogRowsGet() =>
      new CRUDQuery<ArtifactEntity>("Строки каталога события")
      {
        GetData = (stage) => new CRUDQueryRequest
        {
          Filter = QB.Filter("And",
            QB.Condition("string", "Project", "Equal", "EVENT"),
            QB.Condition("string", "Category", "Equal", "CATALOG"),
            QB.Condition("string", "type_name", "Equal", InitObject.Name))
        },
        GetNextStage = (result) =>
        {
          // A name with no catalog rows gives an empty array. That passes the git check and leaves
          // CatalogDraft false, so the outcome then depends on whether an event record exists.
          var origins = result.Models.Select(row => row.Origin).ToArray();
          if (origins.Contains("git")) // git — единственный источник (η₄)
          {
            Error = SAL.Abstractions.SALError.Create("EventCommitted",
              $"Событие '{InitObject.Name}' закоммичено в git — удалите артефакт EVENT/CATALOG/{InitObject.Name} в разделе «Артефакты»");
            return Failed;
          }
          // This is recorded before the dependency checks because EventFind and EventDelete later
          // need it. They use it to decide whether a draft row must be removed, even when no event
          // record exists.
          Context.CatalogDraft = origins.Contains("draft");
          return SubscriptionsGet;
        }
      };

    // ── подписки процессов на событие — η₂: пока есть, удаление отказывает
    public ELTATIX.Common.Definitions.Stages.Definitions.CRUDQuery<EventProcessHandlerEntity> SubscriptionsGet() =>
      new CRUDQuery<EventProcessHandlerEntity>("Подписки события")
      {
        GetData = (stage) => new CRUDQueryRequest
        {
          Filter = QB.Filter("And", QB.Condition("string", "Event", "Equal", InitObject.Name))
        },
        GetNextStage = (result) =>
        {
          var names = result.Models.Select(row => row.ProcessName).ToArray();
          // Any subscription row blocks removal, and the error message lists every subscribing
          // process name.
          if (names.Length > 0)
          {
            Error = SAL.Abstractions.SALError.Create("EventHasSubscriptions", $"Событие '{InitObject.Name}' будит процессы ({string.Join(", ", names)}) — сначала отпишите их");
            return Failed;
          }

          return PublishersGet;
        }
      };

    // ── издатели — η₂: пока есть, удаление отказывает
    public ELTATIX.Common.Definitions.Stages.Definitions.CommandDefinition PublishersGet() =>
      new CommandDefinition("Издатели события", "Dynamic.GetDependents")
      {
        GetData = (stage) => new
        {
          path = new { Project = "EVENT", Category = "CATALOG", Name = InitObject.Name },
          listName = "Logical"
        },
        GetNextStage = () =>
        {
          // The "Logical" list read here is the one requested by listName in GetData. Each row's
          // DisplayName goes into the error text.
          var publishers = Result["Logical"].Select(row => (string)row["DisplayName"]).ToArray();
          if (publishers.Length > 0)
          {
            Error = SAL.Abstractions.SALError.Create("EventHasPublishers", $"Событие '{InitObject.Name}' публикуют процессы ({string.Join(", ", publishers)}) — сначала уберите стадию события из них");
            return Failed;
          }

          return EventFind;
        }
      };

    // ── есть запись события → удаляем её
    public ELTATIX.Common.Definitions.Stages.Definitions.CRUDQuerySingle<EventEntity> EventFind() =>
      new CRUDQuerySingle<EventEntity>("Ищем событие")
      {
        GetData = (stage) => new CRUDQuerySingleRequest
        {
          Filter = QB.Filter("And", QB.Condition("string", "Name", "Equal", InitObject.Name)),
          Default = true
        },
        GetNextStage = (result) =>
        {
          // There are three outcomes. If a record exists, it is deleted, followed by the draft
          // when one was seen. If there is no record but a draft exists, only the draft is removed
          // and RecordDeleted stays false. If neither exists, the result is EventNotFound.
          if (result.Model != null)
          {
            Context.Event = result.Model;
            return EventDelete;
          }

          if (Context.CatalogDraft)
            return CatalogDraftDelete;

          Error = SAL.Abstractions.SALError.Create("EventNotFound", $"События '{InitObject.Name}' нет");
          return Failed;
        }
      };

    public ELTATIX.Common.Definitions.Stages.Definitions.CRUDDelete<EventEntity> EventDelete() =>
      new CRUDDelete<EventEntity>("Удаляем событие")
      {
        GetData = (stage) => new CRUDDeleteRequest { Id = Context.Event.Id },
        GetNextStage = (result) =>
        {
          // This is set only after the delete stage returns, so Success reports true only for a
          // record actually removed.
          Context.RecordDeleted = true;

          // draft-остаток — снимается вместе с записью (η₃)
          return Context.CatalogDraft ? CatalogDraftDelete : Success;
        }
      };

    // ── снять draft-остаток каталога (η₃)
    public ELTATIX.Common.Definitions.Stages.Definitions.CommandDefinition CatalogDraftDelete() =>
      new CommandDefinition("Снимаем черновик каталога", "Dynamic.DeleteDraft")
      {
        GetData = (stage) => new
        {
          path = new { Project = "EVENT", Category = "CATALOG", Name = InitObject.Name }
        },
        GetNextStage = () => Success
      };
  }
}
