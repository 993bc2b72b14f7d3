// Stand-in for the platform's auth service (Auth.*): invitations, users, roles and their permissions, kept in memory.
// An invitation is issued once per address while it is pending (not expired); the anonymous user (id 0) always exists.
// Roles come to be as they are named (in an invitation, or when permissions are given to them). The audit compares the
// permissions roles hold with those the contour's AUTH/CATALOG artifacts declare (the Dynamic stand-in).
using Newtonsoft.Json.Linq;
using SAL.Abstractions;

namespace Hub.Services
{
    public sealed class AuthDirectory : Host.IHostService
    {
        private readonly object _lock = new();
        private readonly List<JObject> _invites = new();
        private readonly Dictionary<long, JObject> _users = new() { [0] = new JObject { ["Id"] = 0, ["Login"] = "anonymous", ["Roles"] = new JArray() } };
        private readonly Dictionary<string, HashSet<string>> _roles = new(StringComparer.OrdinalIgnoreCase);
        private readonly DynamicContour _contour;
        private long _nextInvite;

        public AuthDirectory(DynamicContour contour) => _contour = contour;

        private static bool Pending(JObject invite) => (string)invite["Status"] == "pending" && (DateTime)invite["ExpiresAt"] > DateTime.UtcNow;

        public JObject InviteCreate(JObject request)
        {
            var email = request.Text("Email")?.Trim();
            var ttl = (long?)request.Pick("TtlHours") ?? 24;
            var roles = (request.Pick("Roles") as JArray ?? new JArray()).Select(r => (string)r).Where(r => !string.IsNullOrEmpty(r)).ToArray();
            lock (_lock)
            {
                if (_invites.FirstOrDefault(i => string.Equals((string)i["Email"], email, StringComparison.OrdinalIgnoreCase) && Pending(i)) is { } pending)
                    throw new SALCommandException("InvitationPending", $"Приглашение для {email} уже выдано и действует до {(DateTime)pending["ExpiresAt"]:u}");
                foreach (var role in roles) _roles.TryAdd(role, new HashSet<string>());
                var now = DateTime.UtcNow;
                var invite = new JObject
                {
                    ["Id"] = ++_nextInvite,
                    ["Email"] = email,
                    ["Name"] = request.Text("Name"),
                    ["Roles"] = new JArray(roles),
                    ["Token"] = Convert.ToHexString(Guid.NewGuid().ToByteArray()).ToLowerInvariant(),
                    ["Status"] = "pending",
                    ["CreatedAt"] = now,
                    ["ExpiresAt"] = now.AddHours(ttl)
                };
                _invites.Add(invite);
                return (JObject)invite.DeepClone();
            }
        }

        /// <summary>Forgets the invitations that ended (expired, or no longer pending) more than the given days ago.</summary>
        public JObject InvitePurge(JObject request)
        {
            var days = (int?)request.Pick("OlderThanDays") ?? 30;
            var before = DateTime.UtcNow.AddDays(-days);
            lock (_lock)
            {
                var purged = _invites.RemoveAll(i => !Pending(i) && (DateTime)i["ExpiresAt"] < before);
                return new JObject { ["Purged"] = (long)purged };
            }
        }

        public JObject RoleGetAll()
        {
            lock (_lock)
                return new JObject
                {
                    ["Roles"] = new JArray(_roles.OrderBy(r => r.Key).Select(r => new JObject
                    {
                        ["RoleId"] = r.Key,
                        ["Name"] = r.Key,
                        ["Permissions"] = new JArray(r.Value.OrderBy(p => p))
                    }))
                };
        }

        public JObject UserGet(JObject request)
        {
            var id = (long?)request.Pick("UserId") ?? throw new SALCommandException("ValidationFailed", "Не задан UserId");
            lock (_lock)
            {
                if (!_users.TryGetValue(id, out var user)) throw new SALCommandException("UserNotFound", $"Учётки {id} нет");
                var answer = (JObject)user.DeepClone();
                answer["Roles"] = new JArray(((JArray)user["Roles"]).Select(r => new JObject { ["Value"] = r }));
                return answer;
            }
        }

        public JObject Permissions(JObject request, bool assign)
        {
            var role = request.Text("RoleId");
            if (string.IsNullOrEmpty(role)) throw new SALCommandException("ValidationFailed", "Не задана роль");
            var permissions = (request.Pick("Permissions") as JArray ?? new JArray()).Select(p => (string)p).Where(p => !string.IsNullOrEmpty(p)).ToList();
            lock (_lock)
            {
                if (!_roles.TryGetValue(role, out var held))
                {
                    if (!assign) throw new SALCommandException("RoleNotFound", $"Роли {role} нет");
                    _roles[role] = held = new HashSet<string>();
                }
                foreach (var permission in permissions)
                    if (assign) held.Add(permission);
                    else held.Remove(permission);
                return new JObject { ["RoleId"] = role, ["Permissions"] = new JArray(held.OrderBy(p => p)) };
            }
        }

        /// <summary>Every permission known: declared by a catalog or held by a role, with the roles that hold it.</summary>
        public async Task<JObject> PermissionTree()
        {
            var declared = DynamicContour.Declared(await _contour.ArtifactsAsync());
            lock (_lock)
            {
                var all = declared.Concat(_roles.Values.SelectMany(p => p)).Distinct().OrderBy(p => p);
                return new JObject
                {
                    ["Permissions"] = new JArray(all.Select(p => new JObject
                    {
                        ["StrId"] = p,
                        ["Catalog"] = declared.Contains(p),
                        ["Roles"] = new JArray(_roles.Where(r => r.Value.Contains(p)).Select(r => r.Key).OrderBy(r => r))
                    }))
                };
            }
        }

        /// <summary>Unbound: held by a role, declared by no catalog. Unrolled: declared by a catalog, held by no role.</summary>
        public async Task<JObject> Audit()
        {
            var declared = DynamicContour.Declared(await _contour.ArtifactsAsync());
            lock (_lock)
            {
                var held = _roles.Values.SelectMany(p => p).ToHashSet();
                return new JObject
                {
                    ["Unbound"] = new JArray(held.Where(p => !declared.Contains(p)).OrderBy(p => p).Select(p => new JObject { ["StrId"] = p })),
                    ["Unrolled"] = new JArray(declared.Where(p => !held.Contains(p)).OrderBy(p => p).Select(p => new JObject { ["StrId"] = p }))
                };
            }
        }
    }

    [Command("Auth.Invite.Create", Exposure.Internal)]
    [Command("Auth.Invite.Purge", Exposure.Internal)]
    [Command("Auth.Role.GetAll", Exposure.Internal)]
    [Command("Auth.User.Get", Exposure.Internal)]
    [Command("Auth.Permission.AssignToRole", Exposure.Internal)]
    [Command("Auth.Permission.RemoveFromRole", Exposure.Internal)]
    [Command("Auth.Permission.GetTree", Exposure.Internal)]
    [Command("Auth.Permission.Audit", Exposure.Internal)]
    public class AuthCommands : IRawCommandHandler
    {
        private readonly AuthDirectory _auth;

        public AuthCommands(AuthDirectory auth) => _auth = auth;

        public async Task<JObject> Handle(string commandName, JObject command, SALContext context) => commandName switch
        {
            "Auth.Invite.Create" => _auth.InviteCreate(command),
            "Auth.Invite.Purge" => _auth.InvitePurge(command),
            "Auth.Role.GetAll" => _auth.RoleGetAll(),
            "Auth.User.Get" => _auth.UserGet(command),
            "Auth.Permission.AssignToRole" => _auth.Permissions(command, true),
            "Auth.Permission.RemoveFromRole" => _auth.Permissions(command, false),
            "Auth.Permission.GetTree" => await _auth.PermissionTree(),
            "Auth.Permission.Audit" => await _auth.Audit(),
            _ => throw new SALCommandException("CommandNotFound", $"Команда '{commandName}' не обслуживается")
        };
    }
}
