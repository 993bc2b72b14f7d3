// Platform host stand-in: loads every CRUD model of the build. Each repository class is built with the
// connection string, each executor with the repository its constructor asks for; executors are served by
// model name (ICRUDServiceManager), and a model's table is created when missing (the platform's runtime
// migrates models; the repository holds no DDL). Executors of the older generation (SAL.CRUD.Core) are loaded
// alike; each generation's manager serves the executors of both, the other generation's adapted.
using System.Reflection;
using CRUD.Core.Definitions;
using CRUD.Core.Implementations;
using Npgsql;

namespace Hub.Host
{
    public class CrudServiceManager : ICRUDServiceManager, SAL.CRUD.Core.Definitions.ICRUDServiceManager
    {
        private readonly Dictionary<string, ICRUDCommandExecutor> _executors = new();
        private readonly Dictionary<string, SAL.CRUD.Core.Definitions.ICRUDCommandExecutor> _older = new();

        public Dictionary<string, ICrudTableOwner> Repositories { get; } = new();

        /// <summary>The model an entity type belongs to: its repository's, else that of a repository of an entity of the same name (another version's class).</summary>
        public string ModelOf(Type entityType) =>
            (Repositories.Values.FirstOrDefault(r => EntityOf(r.GetType()) == entityType)
             ?? Repositories.Values.FirstOrDefault(r => EntityOf(r.GetType())?.Name == entityType.Name))?.Config.Name;

        private static Type EntityOf(Type repository)
        {
            for (var t = repository; t != null; t = t.BaseType)
                if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(CrudRepositoryBase<,>)) return t.GetGenericArguments()[0];
            return null;
        }

        public ICRUDCommandExecutor? GetService(string modelName) => modelName != null && _executors.TryGetValue(modelName, out var e) ? e : null;

        SAL.CRUD.Core.Definitions.ICRUDCommandExecutor? SAL.CRUD.Core.Definitions.ICRUDServiceManager.GetService(string modelName) =>
            modelName != null && _older.TryGetValue(modelName, out var e) ? e : GetService(modelName) is { } current ? new OlderExecutor(current) : null;

        public void Add(string modelName, ICRUDCommandExecutor executor) => _executors[modelName] = executor;

        public void Add(string modelName, SAL.CRUD.Core.Definitions.ICRUDCommandExecutor executor)
        {
            _older[modelName] = executor;
            _executors[modelName] = new CurrentExecutor(executor);
        }

        /// <summary>An executor of the current generation, as the older one calls it.</summary>
        private sealed class OlderExecutor(ICRUDCommandExecutor executor) : SAL.CRUD.Core.Definitions.ICRUDCommandExecutor
        {
            public Task<Newtonsoft.Json.Linq.JObject> ExecuteAsync(string commandName, Newtonsoft.Json.Linq.JObject command) => executor.ExecuteAsync(commandName, command);
        }

        /// <summary>An executor of the older generation, as the current one calls it.</summary>
        private sealed class CurrentExecutor(SAL.CRUD.Core.Definitions.ICRUDCommandExecutor executor) : ICRUDCommandExecutor
        {
            public Task<Newtonsoft.Json.Linq.JObject> ExecuteAsync(string commandName, Newtonsoft.Json.Linq.JObject? command) =>
                executor.ExecuteAsync(commandName, command ?? new Newtonsoft.Json.Linq.JObject());
        }

        /// <summary>Builds the repository and executor of each model found in the assembly.</summary>
        public static CrudServiceManager Load(Assembly assembly, string connection)
        {
            var manager = new CrudServiceManager();
            var types = assembly.GetTypes().Where(t => t.IsClass && !t.IsAbstract && !t.ContainsGenericParameters).ToList();
            var repositories = types
                .Where(t => typeof(ICrudTableOwner).IsAssignableFrom(t) && t.GetConstructor([typeof(string)]) != null)
                .Select(t => (ICrudTableOwner)Activator.CreateInstance(t, connection))
                .ToList();
            foreach (var repository in repositories) manager.Repositories[repository.Config.Name] = repository;
            foreach (var executor in types.Where(t => typeof(ICRUDCommandExecutor).IsAssignableFrom(t) || typeof(SAL.CRUD.Core.Definitions.ICRUDCommandExecutor).IsAssignableFrom(t)))
            {
                var constructor = executor.GetConstructors().FirstOrDefault(c => c.GetParameters().Length == 1);
                var wanted = constructor?.GetParameters()[0].ParameterType;
                var repository = repositories.FirstOrDefault(r => wanted != null && wanted.IsInstanceOfType(r));
                if (repository == null) continue;
                var built = constructor.Invoke([repository]);
                if (built is ICRUDCommandExecutor current) manager.Add(repository.Config.Name, current);
                else manager.Add(repository.Config.Name, (SAL.CRUD.Core.Definitions.ICRUDCommandExecutor)built);
            }
            return manager;
        }

        /// <summary>Creates the schema, table, columns and indexes of each loaded model where they are missing.</summary>
        public void CreateTables(string connection)
        {
            using var db = new NpgsqlConnection(connection);
            db.Open();
            foreach (var repository in Repositories.Values)
            {
                var table = repository.Table;
                var config = repository.Config;
                var sql = new List<string>();
                if (table.Schema != null) sql.Add($"CREATE SCHEMA IF NOT EXISTS \"{table.Schema}\"");
                var key = table.Key;
                var identity = config.Identity && key.StoreType is "bigint" or "integer" ? " GENERATED BY DEFAULT AS IDENTITY" : "";
                // a runtime's table that its model reads but never gets a row from by key (no Get) holds several rows a key
                // (the artifacts: a name's draft and git rows): there the key is a plain column
                var primary = config.ExternalTable && !(config.Handlers ?? []).Contains("Get") ? " NOT NULL" : " PRIMARY KEY";
                sql.Add($"CREATE TABLE IF NOT EXISTS {table.Quoted} ({key.Quoted} {key.StoreType}{identity}{primary})");
                foreach (var column in table.Columns.Where(c => c != key))
                    sql.Add($"ALTER TABLE {table.Quoted} ADD COLUMN IF NOT EXISTS {column.Quoted} {column.StoreType}");
                foreach (var index in table.Indexes)
                    sql.Add($"CREATE {(index.Unique ? "UNIQUE " : "")}INDEX IF NOT EXISTS \"{index.Name}\" ON {table.Quoted} ({string.Join(", ", index.Columns.Select(c => "\"" + c + "\""))})");
                foreach (var statement in sql)
                    new NpgsqlCommand(statement, db).ExecuteNonQuery();
            }
        }
    }
}
