// Stand-in for the SqlSugar ORM, which can't be had here: the client, its connection and transactions,
// and the table maintenance that Program.InitDatabase calls.
using System.Linq.Expressions;
using MySqlConnector;

namespace SqlSugar
{
    public interface ISqlSugarClient : IDisposable
    {
        AdoProvider Ado { get; }
        EntityMaintenance EntityMaintenance { get; }
        DbMaintenance DbMaintenance { get; }
        CodeFirst CodeFirst { get; }
        SugarQueryable<T> Queryable<T>() where T : class, new();
        SugarQueryable<T1, T2> Queryable<T1, T2>(Expression<Func<T1, T2, JoinQueryInfos>> joinExpression)
            where T1 : class, new() where T2 : class, new();
        Insertable<T> Insertable<T>(T insertObj) where T : class, new();
        Insertable<T> Insertable<T>(T[] insertObjs) where T : class, new();
        Insertable<T> Insertable<T>(List<T> insertObjs) where T : class, new();
        Updateable<T> Updateable<T>(T updateObj) where T : class, new();
        Updateable<T> Updateable<T>(T[] updateObjs) where T : class, new();
        Deleteable<T> Deleteable<T>() where T : class, new();
    }

    public class SqlSugarClient : ISqlSugarClient
    {
        public SqlSugarClient(ConnectionConfig config, Action<SqlSugarClient>? configAction = null)
        {
            CurrentConnectionConfig = config;
            Ado = new AdoProvider(this);
            DbMaintenance = new DbMaintenance(Ado);
            CodeFirst = new CodeFirst(Ado);
            configAction?.Invoke(this);
        }

        public ConnectionConfig CurrentConnectionConfig { get; }
        public AopProvider Aop { get; } = new();
        public AdoProvider Ado { get; }
        public EntityMaintenance EntityMaintenance { get; } = new();
        public DbMaintenance DbMaintenance { get; }
        public CodeFirst CodeFirst { get; }

        public SugarQueryable<T> Queryable<T>() where T : class, new() => new(Ado);

        public SugarQueryable<T1, T2> Queryable<T1, T2>(Expression<Func<T1, T2, JoinQueryInfos>> joinExpression)
            where T1 : class, new() where T2 : class, new() => new(Ado, joinExpression.Compile());

        public Insertable<T> Insertable<T>(T insertObj) where T : class, new() => new(Ado, [insertObj]);

        public Insertable<T> Insertable<T>(T[] insertObjs) where T : class, new() => new(Ado, insertObjs);

        public Insertable<T> Insertable<T>(List<T> insertObjs) where T : class, new() => new(Ado, insertObjs.ToArray());

        public Updateable<T> Updateable<T>(T updateObj) where T : class, new() => new(Ado, [updateObj]);

        public Updateable<T> Updateable<T>(T[] updateObjs) where T : class, new() => new(Ado, updateObjs);

        public Deleteable<T> Deleteable<T>() where T : class, new() => new(Ado);

        public void Dispose()
        {
            Ado.Close();
        }
    }

    public class AdoProvider
    {
        private readonly SqlSugarClient _client;
        private MySqlConnection? _connection;
        private MySqlTransaction? _transaction;

        internal AdoProvider(SqlSugarClient client)
        {
            _client = client;
        }

        /// <summary>Runs one command on the open transaction's connection, else on a connection of its own that it closes after.</summary>
        internal async Task<TResult> ExecuteAsync<TResult>(string sql, SugarParameter[] parameters, Func<MySqlCommand, Task<TResult>> run)
        {
            _client.Aop.OnLogExecuting?.Invoke(sql, parameters);
            // Outside a transaction, each command opens and disposes its own connection whatever
            // IsAutoCloseConnection holds. SqlSugar keeps its connection open when that setting is
            // false.
            var connection = _connection ?? new MySqlConnection(_client.CurrentConnectionConfig.ConnectionString);
            try
            {
                if (connection.State != System.Data.ConnectionState.Open)
                {
                    await connection.OpenAsync();
                }

                using var command = new MySqlCommand(sql, connection, _transaction);
                foreach (var parameter in parameters)
                {
                    command.Parameters.AddWithValue(parameter.ParameterName, parameter.Value ?? DBNull.Value);
                }

                var result = await run(command);
                _client.Aop.OnLogExecuted?.Invoke(sql, parameters);
                return result;
            }
            catch (Exception ex)
            {
                _client.Aop.OnError?.Invoke(ex);
                throw;
            }
            finally
            {
                if (connection != _connection)
                {
                    await connection.DisposeAsync();
                }
            }
        }

        internal Task<int> ExecuteCommandAsync(string sql, SugarParameter[] parameters) =>
            ExecuteAsync(sql, parameters, command => command.ExecuteNonQueryAsync());

        public async Task BeginTranAsync()
        {
            _connection = new MySqlConnection(_client.CurrentConnectionConfig.ConnectionString);
            await _connection.OpenAsync();
            _transaction = await _connection.BeginTransactionAsync();
        }

        public async Task CommitTranAsync()
        {
            await _transaction!.CommitAsync();
            Close();
        }

        public async Task RollbackTranAsync()
        {
            await _transaction!.RollbackAsync();
            Close();
        }

        internal void Close()
        {
            _transaction?.Dispose();
            _connection?.Dispose();
            _transaction = null;
            _connection = null;
        }
    }

    public class EntityMaintenance
    {
        public string GetTableName(Type entityType) => EntityInfo.Of(entityType).TableName;
    }

    public class DbMaintenance
    {
        private readonly AdoProvider _ado;

        internal DbMaintenance(AdoProvider ado)
        {
            _ado = ado;
        }

        public bool IsAnyTable(string tableName)
        {
            const string sql = "SELECT COUNT(*) FROM information_schema.tables WHERE table_schema = DATABASE() AND table_name = @name";
            return _ado.ExecuteAsync(sql, [new SugarParameter("@name", tableName)],
                async command => Convert.ToInt64(await command.ExecuteScalarAsync()) > 0).GetAwaiter().GetResult();
        }
    }

    public class CodeFirst
    {
        private readonly AdoProvider _ado;

        internal CodeFirst(AdoProvider ado)
        {
            _ado = ado;
        }

        public void InitTables(Type entityType)
        {
            var entity = EntityInfo.Of(entityType);
            var definitions = entity.Columns.Select(c => c.SqlDefinition()).ToList();
            if (entity.Key != null)
            {
                definitions.Add($"PRIMARY KEY ({entity.Key.Quoted})");
            }

            // An existing table is left as it is, whereas SqlSugar's InitTables also adds columns
            // that the class has and the table lacks.
            var sql = $"CREATE TABLE IF NOT EXISTS {entity.Quoted} ({string.Join(", ", definitions)})";
            _ado.ExecuteCommandAsync(sql, []).GetAwaiter().GetResult();
        }
    }
}
