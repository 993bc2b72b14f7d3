/*
 * Runs a fixed chain of stages on the BenchRecord entity. It adds a record from the init object
 * with Touched set to 0, finds that record again by Tag and Seq, and writes back Touched plus one.
 * It then starts SystemBenchChild and reports the Touched value the child returns. Each
 * GetNextStage lambda reads the previous stage's Result and stores what later stages need in
 * Context, so the stages only work in the order Start chains them. RecordAdd and RecordUpdate
 * route errors to Failed, and Success publishes Context.Id and Context.Touched.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime;

using Npgsql;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;

using ELTATIX.Script;
using ELTATIX.Script.Helpers;


namespace ELTATIX.Sources.PROCESS
{
    #region Инициализация

    /// <summary>
    /// Input for the process. All three properties are marked Required, and their values are copied
    /// unchanged into the new record and into the lookup filter.
    /// </summary>
    public class SystemBenchFlowInitObject
    {
        [Required]
        public string Tag { get; set; }

        [Required]
        public long Seq { get; set; }

        [Required]
        public string Payload { get; set; }
    }

    #endregion

    #region Контекст процесса

    /// <summary>
    /// State carried between stages: Id is filled after the add, and Touched is set after the
    /// lookup and again after the child run.
    /// </summary>
    public class SystemBenchFlowContext
    {
        public long Id { get; set; }

        public int Touched { get; set; }
    }

    #endregion

    #region Результат процесса

    public class SystemBenchFlowProcessResult
    {
        public long Id { get; set; }
        public int Touched { get; set; }
    }

    #endregion

    [ELTATIX.Common.Definitions.Process.ProcessAttribute("System.Bench.Flow")]
    public class SystemBenchFlow : ELTATIX.Common.Definitions.Process.BaseTypedProcess<SystemBenchFlowInitObject, SystemBenchFlowContext, SystemBenchFlowProcessResult>, ELTATIX.Common.Definitions.Process.IProcessScript
    {
        public SystemBenchFlow(JToken initObject, JObject session) : base(initObject, session)
        {
        }

        public override string Layer 
        { 
            get { return "system"; } 
        }

        #region Стадии процесса

        public StartDefinition Start()
        {
            return new StartDefinition("Start")
            {
                GetNextStage = () => RecordAdd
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
                GetData = stage => SuccessResult(new {
                    Id = Context.Id,
                    Touched = Context.Touched
                })
            };
        }

        public CRUDDefinition RecordAdd()
        {
            // Inserts the record with Touched fixed at 0 whatever the input, so the later
            // increment starts from a known value.
            return new CRUDDefinition("Добавляем запись", "BenchRecord", "Add")
            {
                GetData = stage => new
                {
                    Tag = InitObject.Tag,
                    Seq = InitObject.Seq,
                    Payload = InitObject.Payload,
                    Touched = 0
                },
                GetNextStage = () => {
                    // The explicit JToken cast throws if Model.Id is absent or not numeric. The
                    // stored id is what RecordUpdate and ChildRun later address.
                    Context.Id = (long)Result["Model"]["Id"];					
                    return RecordGet;
                },
                GetNextErrorStage = () => Failed
            };
        }
        public CRUDDefinition RecordGet()
        {
            // Looks the record up again by the Tag and Seq pair rather than by Id, and expects the
            // single-result query to find one match.
            return new CRUDDefinition("Ищем запись по метке и номеру", "BenchRecord", "QueryFilterSingle")
            {
                GetData = stage => new
                {
                    Filter = QB.Filter("And", new object[]{
                        QB.Condition("string", "Tag", "Equal", InitObject.Tag),
                        QB.Condition("long", "Seq", "Equal", InitObject.Seq)
                    })
                },
                GetNextStage = () => {
                    // Derives the new counter from the stored value. A freshly added record read
                    // back with Touched 0 gives Context.Touched 1.
                    Context.Touched = (int)Result["Model"]["Touched"] + 1;
                    return RecordUpdate;
                }
            };
        }
        public CRUDDefinition RecordUpdate()
        {
            return new CRUDDefinition("Обновляем запись", "BenchRecord", "Update")
            {
                GetData = stage => {
                    stage.NullHandling = true;
                    // The payload carries only Id and Touched: Id comes from the add stage and
                    // Touched from the lookup.
                    return new
                    {
                        Model = new {
                            Id = Context.Id,
                            Touched = Context.Touched
                        }
                    };
                },
                GetNextStage = () => ChildRun,
                GetNextErrorStage = () => Failed
            };
        }

        public SubDefinition ChildRun()
        {
            // Runs SystemBenchChild with the record id. The child's result must contain a Touched
            // field for the next step's cast.
            return new SubDefinition("Запускаем дочерний процесс", typeof(SystemBenchChild))
            {
                GetData = stage => new
                {
                    Id = Context.Id
                },
                GetNextStage = () => {
                    // Replaces the counter with the child's value, so Success reports what the
                    // child returned rather than the value written by RecordUpdate.
                    Context.Touched = (int)Result["Touched"];
                    return Success;
                }
            };
        }

        #endregion

        #region Свойства и методы из интерфейса

        /// <summary>
        /// The explicit IProcessScript members each forward straight to the matching base class
        /// method.
        /// </summary>
        JObject IProcessScript.GetContext()
        {
            return base.GetContext();
        }

        JObject IProcessScript.GetSession()
        {
            return base.GetSession();
        }

        void IProcessScript.Clear()
        {
            base.Clear();
        }

        void IProcessScript.SetResult(ELTATIX.Common.Definitions.Process.StageResult result)
        {
            base.SetResult(result);
        }

        void IProcessScript.SetContext(JObject context)
        {
            base.SetContext(context);
        }

        void IProcessScript.SetSession(JObject session)
        {
            base.SetSession(session);
        }

        #endregion
    }
}
