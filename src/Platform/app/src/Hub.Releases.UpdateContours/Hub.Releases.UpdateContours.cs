/*
 * Validates one release and a list of contours, then starts an adapter-update process for each
 * contour in turn and returns the started processes. Each stage names the next through
 * GetNextStage. ReleaseGet checks the release, ContoursGet checks the contours, ProjectsGet loads
 * their projects and builds the queue. ContourNext and ContourUpdateStart then loop, taking one
 * contour off Context.ContourQueue per pass and adding an entry to Context.Started. A failed check
 * sets Error and routes to Failed, and an empty queue routes to Success.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using SAL.Schema.Filters;
using CRUD.Models.Contour;
using CRUD.Models.Project;
using CRUD.Models.Release;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;
using ELTATIX.Script.Helpers;

namespace ELTATIX.Sources.PROCESS
{
    /// <summary>
    /// Обновить контуры релизом. Для каждого выбранного dynamic-контура по очереди запускается
    /// Hub.Common.Contours.Adapters.Update с релизом и контуром. В результат идут запущенные процессы.
    /// </summary>
    [Process("Hub.Releases.UpdateContours")]
    public class HubReleasesUpdateContours : BaseTypedProcess<HubReleasesUpdateContoursInitObject, HubReleasesUpdateContoursContext, HubReleasesUpdateContoursProcessResult>, IProcessScript
    {
        public HubReleasesUpdateContours(JToken initObject, JObject session) : base(initObject, session)
        {
        }

        public override string Layer => "platform";

        #region [ Stages `Start / Success / Failed` ]

        public StartDefinition Start()
        => new StartDefinition("Start")
        {
            GetNextStage = () => ReleaseGet
        };

        /// <summary>
        /// Returns whatever Error the routing stage assigned, so every path into Failed must set
        /// Error first.
        /// </summary>
        public EndDefinition Failed()
        => new EndDefinition("Failed")
        {
            GetData = stage => FailedResult(Error)
        };

        /// <summary>
        /// Context.Started is only created in ProjectsGet, so this result is reached only through
        /// the contour loop that follows it.
        /// </summary>
        public EndDefinition Success()
        => new EndDefinition("Success")
        {
            GetData = stage => SuccessResult(new HubReleasesUpdateContoursProcessResult
            {
                Contours = Context.Started
            })
        };

        #endregion

        #region [ `ReleaseGet` + `ContoursGet` + `ProjectsGet` — входные данные ]

        /// <summary>Получаем релиз: его образы и статус.</summary>
        public CRUDGet<ReleaseEntity> ReleaseGet()
        => new CRUDGet<ReleaseEntity>("Получаем релиз")
        {
            GetData = stage => new CRUD.Core.Contract.CRUDGetRequest { Id = InitObject.ReleaseId },
            GetNextStage = result =>
          {
              Context.Release = result.Model;

              // A null list and an empty list are both rejected.
              if (Context.Release.Adapters == null || Context.Release.Adapters.Count == 0)
              {
                  // Релиз собран до #31 и версий адаптеров в нём нет — обновлять контур нечем.
                  Error = SALError.Create(
                      "ReleaseHasNoAdapters", "У релиза " + Context.Release.Version + " нет версий адаптеров — он собран до #31");
                  return Failed;
              }

              // The status must exactly match one of these five strings, and any other value, null
              // included, fails.
              if (!new[] { "built", "testing", "approved", "released", "merged" }.Contains(Context.Release.Status))
              {
                  // Образы адаптеров не собраны — обновлять контур нечем.
                  Error = SALError.Create(
                      "ReleaseNotBuilt", "Релиз " + Context.Release.Version + " в статусе " + Context.Release.Status + " — образы его адаптеров не собраны");
                  return Failed;
              }

              // Contour ids are checked only after the release passes, so a bad release is
              // reported before an empty contour selection.
              if (InitObject.ContourIds == null || InitObject.ContourIds.Length == 0)
              {
                  Error = SALError.Create(
                      "ContoursRequired", "Не выбраны контуры");
                  return Failed;
              }

              return ContoursGet;
          },
            GetNextErrorStage = () =>
          {
              // Only EntityNotFound is turned into ReleaseNotFound. Any other error code returns
              // null and leaves Error as it came.
              if (Error.Code == "EntityNotFound")
              {
                  Error = SALError.Create(
                      "ReleaseNotFound", "Релиза #" + InitObject.ReleaseId + " нет");
                  return Failed;
              }

              return null;
          }
        };

        /// <summary>Получаем контуры. Обновлять релизом можно только dynamic-контуры.</summary>
        public CRUDQuery<ContourEntity> ContoursGet()
        => new CRUDQuery<ContourEntity>("Получаем контуры")
        {
            GetData = stage => new CRUD.Core.Contract.CRUDQueryRequest
            {
                Filter = QB.Filter("And",
                          QB.Condition("long[]", "Id", "In", InitObject.ContourIds)
                )
            },
            GetNextStage = result =>
          {
              Context.Contours = result.Models;

              // InitObject.ContourIds — как прислали, а в выборке — только найденные.
              var missingContourIds = InitObject.ContourIds.Where(id => Context.Contours.All(c => c.Id != id)).ToArray();
              if (missingContourIds.Length != 0)
              {
                  Error = SALError.Create(
                      "ContourNotFound", "Нет контуров: " + string.Join(", ", missingContourIds));
                  return Failed;
              }

              // Релизом обновляем только dynamic-контуры: им версии ставит установка релиза.
              var notDynamic = Context.Contours.Where(c => c.Mode != "dynamic").Select(c => c.Name).ToArray();
              if (notDynamic.Length != 0)
              {
                  Error = SALError.Create(
                      "ContourNotDynamic", "Не dynamic-контуры: " + string.Join(", ", notDynamic) + " — им версии ставит установка релиза");
                  return Failed;
              }

              return ProjectsGet;
          }
        };

        /// <summary>Получаем проекты контуров: их имена идут в результат.</summary>
        public CRUDQuery<ProjectEntity> ProjectsGet()
        => new CRUDQuery<ProjectEntity>("Получаем проекты")
        {
            GetData = stage => new CRUD.Core.Contract.CRUDQueryRequest
            {
                Filter = QB.Filter("And",
                          QB.Condition("long[]", "Id", "In", Context.Contours.Select(c => c.ProjectId).Distinct().ToArray())
                )
            },
            GetNextStage = result =>
          {
              // The project filter uses the distinct ProjectIds of the loaded contours, so
              // contours sharing a project cause one lookup.
              Context.Projects = result.Models;
              // The queue takes the order in which the query returned the contours, not the order
              // of InitObject.ContourIds.
              Context.ContourQueue = Context.Contours.Select(c => c.Id).ToArray();
              Context.Started = new JArray();
              return ContourNext;
          }
        };

        #endregion

        #region [ Обновление контуров по одному ]

        public TransformDefinition ContourNext()
        => new TransformDefinition("Следующий контур")
        {
            GetNextStage = () =>
        {
            // The queue shrinks by one per pass, so after one launch per loaded contour this
            // branch ends the loop.
            if (Context.ContourQueue.Length == 0)
            {
                return Success;
            }

            // The id came from Context.Contours, so First finds it.
            Context.Contour = Context.Contours.First(c => c.Id == Context.ContourQueue[0]);
            Context.ContourQueue = Context.ContourQueue.Skip(1).ToArray();

            return ContourUpdateStart;
        }
        };

        /// <summary>
        /// Sends the start command with the process name and an init object holding the release id
        /// and the current contour's id.
        /// </summary>
        public CommandDefinition ContourUpdateStart()
        => new CommandDefinition("Запускаем обновление контура", "ELTATIX.Start")
        {
            GetData = stage => new
            {
                Process = "Hub.Common.Contours.Adapters.Update",
                InitObject = JObject.FromObject(new
                {
                    ReleaseId = InitObject.ReleaseId,
                    ContourId = Context.Contour.Id
                })
            },
            GetNextStage = () =>
        {
            // Looks up the contour's project in the list loaded by ProjectsGet.
            var project = Context.Projects.First(p => p.Id == Context.Contour.ProjectId);

            // For example, project "core" and contour "dev" give "core/dev", and ProcessId is
            // taken from Result after the start command.
            Context.Started.Add(new JObject
            {
                ["ContourId"] = Context.Contour.Id,
                ["Contour"] = project.Name + "/" + Context.Contour.Name,
                ["ProcessId"] = (long)this.Result["ProcessId"]
            });

            // Going back to ContourNext makes the launches sequential, with one start command per
            // contour.
            return ContourNext;
        }
        };

        #endregion
    }
}
