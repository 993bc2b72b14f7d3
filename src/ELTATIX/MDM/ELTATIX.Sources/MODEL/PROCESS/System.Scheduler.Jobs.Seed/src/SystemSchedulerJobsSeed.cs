/*
 * Seeds the scheduler jobs that platform processes hand to the scheduler by name, together with
 * nightly cleanup jobs. It adds each missing job and rewrites one that differs only when Overwrite
 * is set. Start puts the fixed list from Seed into the context. JobNext takes the next job, JobGet
 * looks it up by Name, and JobAdd or JobUpdate runs before control returns to JobNext. Index,
 * Current and CurrentId carry the loop state between stages. Each job raises exactly one of Added,
 * Updated or Skipped, so the counters that Success reports for the three seeded jobs sum to 3.
 */
using Newtonsoft.Json.Linq;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;
using CRUD.Models.SchedulerJob;
using CRUD.Core.Contract;
using ELTATIX.Script.Helpers;

namespace ELTATIX.Sources.PROCESS
{
    /// <summary>
    /// When false, a job found by name is counted as skipped even if its Process, Cron or Enabled
    /// differ.
    /// </summary>
    public class SystemSchedulerJobsSeedInitObject
    {
        // Переписать задания, которые в планировщике уже есть и отличаются от засеваемых
        public bool Overwrite { get; set; }
    }

    /// <summary>
    /// Loop state shared by the stages; Index is already one past Current while that job is
    /// handled.
    /// </summary>
    public class SystemSchedulerJobsSeedContext
    {
        public SchedulerJobEntity[] Jobs { get; set; }
        public int Index { get; set; }
        public SchedulerJobEntity Current { get; set; }
        /// <summary>
        /// Id of the found job; JobGet writes it right before JobUpdate, which is its only reader.
        /// </summary>
        public long CurrentId { get; set; }
        public long Added { get; set; }
        public long Updated { get; set; }
        public long Skipped { get; set; }
    }

    public class SystemSchedulerJobsSeedProcessResult
    {
        public long Added { get; set; }
        public long Updated { get; set; }
        public long Skipped { get; set; }
    }

    [Process("System.Scheduler.Jobs.Seed")]
    public class SystemSchedulerJobsSeed : BaseTypedProcess<SystemSchedulerJobsSeedInitObject, SystemSchedulerJobsSeedContext, SystemSchedulerJobsSeedProcessResult>, IProcessScript
    {
        public SystemSchedulerJobsSeed(JToken initObject, JObject session) : base(initObject, session)
        {
        }

        public override string Layer => "system";

        // Задания, которые процессы платформы ставят планировщику по имени (Scheduler.Run: Process),
        // и периодическая уборка системных процессов
        private static SchedulerJobEntity[] Seed() => new[]
        {
            // System.Common.Mail.Send: отправка письма по запросу
            new SchedulerJobEntity
            {
                // The two jobs below use five-field cron expressions that fire daily at 03:00 and
                // 03:30, but Cron is left unset here. The comparison in JobGet therefore matches
                // this job only against a stored job with the same unset Cron. Names are lookup
                // keys and are never patched, so renaming a job adds a new one on the next run and
                // leaves the old one.
                Name = "system/Отправка письма",
                Process = "System.Mail.Execute",
                Enabled = true,
            },
            // Уборка файлов: просроченные загрузки и удалённые файлы — каждую ночь
            new SchedulerJobEntity
            {
                Name = "system/Уборка файлов",
                Process = "System.Files.Housekeeping",
                Cron = "0 3 * * *",
                Enabled = true,
            },
            // Уборка завершённых приглашений — каждую ночь
            new SchedulerJobEntity
            {
                Name = "system/Уборка приглашений",
                Process = "System.Auth.Invitations.Cleanup",
                Cron = "30 3 * * *",
                Enabled = true,
            },
        };

        // Start: засев заданий планировщика
        public StartDefinition Start()
        {
            StartDefinition stage = new StartDefinition("Start");

            stage.GetNextStage = () =>
            {
                // Seed returns a new array on each call and the cursor restarts at 0, so every run
                // revisits all three jobs in list order.
                Context.Jobs = Seed();
                Context.Index = 0;

                return JobNext;
            };

            return stage;
        }

        // Failed
        public EndDefinition Failed()
        {
            EndDefinition stage = new EndDefinition("Failed");

            stage.GetData = stage =>
            {
                // End stage that reports the process Error as a failed result.
                return FailedResult(Error);
            };

            return stage;
        }

        // Success
        public EndDefinition Success()
        {
            EndDefinition stage = new EndDefinition("Success");

            stage.GetData = stage =>
            {
                // Copies the three counters from the context into the result.
                return SuccessResult(new SystemSchedulerJobsSeedProcessResult
                {
                    Added = Context.Added,
                    Updated = Context.Updated,
                    Skipped = Context.Skipped,
                });
            };

            return stage;
        }

        // JobNext
        public TransformDefinition JobNext()
        {
            TransformDefinition stage = new TransformDefinition("Следующее задание");

            stage.GetNextStage = () =>
            {
                // With three jobs, Index is 0, 1 and 2 for the three lookups; on the fourth pass 3
                // >= 3 and the process ends in Success.
                if (Context.Index >= Context.Jobs.Length)
                {
                    return Success;
                }

                Context.Current = Context.Jobs[Context.Index];
                // The cursor moves before JobGet, so every branch that returns here sees the next
                // job; without this step the same job would repeat forever.
                Context.Index++;

                return JobGet;
            };

            return stage;
        }

        // JobGet
        public CRUDQuerySingle<SchedulerJobEntity> JobGet()
        {
            CRUDQuerySingle<SchedulerJobEntity> stage = new CRUDQuerySingle<SchedulerJobEntity>("Ищем задание по имени");

            stage.GetData = stage =>
            {
                // Default is set on the request; the next stage reads a null Model as meaning no
                // job has this name.
                CRUDQuerySingleRequest request = new CRUDQuerySingleRequest
                {
                    Default = true,
                };

                request.Filter = QB.Filter("And",
                    QB.Condition("string", "Name", "Equal", Context.Current.Name));

                return request;
            };

            stage.GetNextStage = result =>
            {
                if (result.Model == null)
                {
                    return JobAdd;
                }

                // Задание уже такое — трогать нечего; иное — только по Overwrite
                bool same = result.Model.Process == Context.Current.Process
                    && result.Model.Cron == Context.Current.Cron
                    && result.Model.Enabled == Context.Current.Enabled;

                // Example: a stored file cleanup job with Cron "0 4 * * *" differs from "0 3 * *
                // *". With Overwrite false it is still counted as skipped; with Overwrite true it
                // goes to JobUpdate. Name is left out of the comparison because the lookup matched
                // on it.
                if (same || !InitObject.Overwrite)
                {
                    Context.Skipped++;

                    return JobNext;
                }

                Context.CurrentId = result.Model.Id;

                return JobUpdate;
            };

            return stage;
        }

        // JobAdd
        public CRUDAdd<SchedulerJobEntity> JobAdd()
        {
            CRUDAdd<SchedulerJobEntity> stage = new CRUDAdd<SchedulerJobEntity>("Добавляем задание");

            stage.GetData = stage =>
            {
                // Sends the seeded entity as is, with Name, Process, Cron and Enabled from Seed.
                return Context.Current;
            };

            stage.GetNextStage = result =>
            {
                Context.Added++;

                return JobNext;
            };

            return stage;
        }

        // JobUpdate
        public CRUDUpdate<SchedulerJobEntity> JobUpdate()
        {
            CRUDUpdate<SchedulerJobEntity> stage = new CRUDUpdate<SchedulerJobEntity>("Переписываем задание");

            stage.GetData = stage =>
            {
                // Patches only the three compared fields on the found id, leaving Name and any
                // other stored field unchanged.
                return CRUDPatch.Of<SchedulerJobEntity>(Context.CurrentId)
                    .Set(x => x.Process, Context.Current.Process)
                    .Set(x => x.Cron, Context.Current.Cron)
                    .Set(x => x.Enabled, Context.Current.Enabled);
            };

            stage.GetNextStage = result =>
            {
                Context.Updated++;

                return JobNext;
            };

            return stage;
        }
    }
}
