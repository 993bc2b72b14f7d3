/*
 * Removes one permission from each role in a list by looping through workflow stages. Start leads
 * to PrepareData, which copies the incoming roles reference into the context, and then Next and
 * RemovePermissionToRole alternate while roles remain. Each pass of Next takes the first role out
 * of the array and stores it as CurrentRole. The command stage sends that role's RoleId and the
 * permission's PermissionId to Auth.Permission.RemoveFromRole. An empty list finishes at Success,
 * and any command error finishes at Failed.
 */
using System.Collections.Generic;
using ELTATIX.Common.Definitions.Process;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ELTATIX.Common.Definitions.Stages.Definitions;

namespace ELTATIX.Sources.PROCESS
{
    /// <summary>
    /// Roles holds objects carrying a RoleId, and Permission carries the PermissionId to remove.
    /// </summary>
    public class SystemWFMAPICommonRemovePermissionToRolesInitObject
    {
        public JArray Roles { get; set; }

        public JObject Permission { get; set; }
    }

    public class SystemWFMAPICommonRemovePermissionToRolesContext
    {
        /// <summary>
        /// Roles is the remaining work list, and CurrentRole is the role most recently taken from
        /// it.
        /// </summary>
        public JArray Roles { get; set; }

        public JToken CurrentRole { get; set; }
    }

    public class SystemWFMAPICommonRemovePermissionToRolesProcessResult
    { }

    [Process("System.WFM.API.Common.RemovePermissionToRoles")]
    public class SystemWFMAPICommonRemovePermissionToRoles : BaseTypedProcess
    <
        SystemWFMAPICommonRemovePermissionToRolesInitObject,
        SystemWFMAPICommonRemovePermissionToRolesContext,
        SystemWFMAPICommonRemovePermissionToRolesProcessResult >, IProcessScript
    {
        public SystemWFMAPICommonRemovePermissionToRoles(JToken initObject, JObject session) : base(initObject, session)
        {
        }

        public override string Layer => "system";

        public TransformDefinition Next()
        {
            var e = new TransformDefinition("Следующая роль")
            {
                GetNextStage = () =>
                {
                    // Reading First before Remove keeps the detached role available in
                    // CurrentRole. When the array is empty, First is null, Remove is skipped
                    // through ?., and the run ends at Success. Example: [X] gives X on the first
                    // pass and Success on the second.
                    Context.CurrentRole = Context.Roles.First;
                    Context.Roles.First?.Remove();

                    if (Context.CurrentRole == null)
                    {
                        return Success;
                    }
                    else
                    {
                        return RemovePermissionToRole;
                    }
                }
            };

            return e;
        }

        public StartDefinition Start()
        {
            var e = new StartDefinition("Start")
            {
                GetNextStage = () => PrepareData
            };

            return e;
        }
        public EndDefinition Failed()
        {
            var e = new EndDefinition("Failed")
            {
                GetData = stage => FailedResult(Error)
            };

            return e;
        }

        public EndDefinition Success()
        {
            var e = new EndDefinition("Success")
            {
                GetData = stage => SuccessResult(new
                {
                })
            };

            return e;
        }

        public TransformDefinition PrepareData()
        {
            var e = new TransformDefinition("Подготовка данных")
            {
                GetNextStage = () =>
                {
                    // Next consumes this array from the front.
                    Context.Roles = InitObject.Roles;

                    return Next;
                }
            };

            return e;
        }

        public CommandDefinition RemovePermissionToRole()
        {
            // The request names one role and one permission. Success loops back to Next, while an
            // error goes to Failed and leaves any roles still in the list unprocessed.
            var e = new CommandDefinition("Удаляем из роли Permission", "Auth.Permission.RemoveFromRole")
            {
                GetData = stage => new
                {
                    RoleId = Context.CurrentRole["RoleId"],
                    Permissions = new[] { InitObject.Permission["PermissionId"] }
                },
                GetNextStage = () => Next,
                GetNextErrorStage = () => Failed
            };

            return e;
        }

        /// <summary>
        /// These IProcessScript members forward to the base-class members of the same name.
        /// </summary>
        Newtonsoft.Json.Linq.JObject IProcessScript.GetContext()
        {
            return GetContext();
        }
        Newtonsoft.Json.Linq.JObject IProcessScript.GetSession()
        {
            return GetSession();
        }
        void IProcessScript.Clear()
        {
            Clear();
        }
        void IProcessScript.SetResult(SAL.API.CommonCommandResult result)
        {
            SetResult(result);
        }
        void IProcessScript.SetContext(Newtonsoft.Json.Linq.JObject context)
        {
            SetContext(context);
        }
        void IProcessScript.SetSession(Newtonsoft.Json.Linq.JObject session)
        {
            SetSession(session);
        }
    }
}
