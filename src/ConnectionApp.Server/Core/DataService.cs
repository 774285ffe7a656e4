/*
 * Provides generic create, read, update and delete operations for attribute-mapped entities in a
 * MySQL database through SqlSugar. Each operation takes a new client from the Connection property,
 * which is built from the "DefaultConnection" connection string. When the debug flag is set, that
 * client also logs its SQL, parameters and errors through Serilog. The single-column read
 * delegates to the multi-column read, which turns each pair into an equality condition. The bulk
 * transactional insert splits its input into batches of 10000, runs at most five at once, and
 * gives each batch its own transaction.
 */
using Serilog;
using SqlSugar;

namespace ConnectionApp.Server.Core
{
    /// <inheritdoc />
    public class DataService : IDataService
    {
        /// <summary>
        /// Конфигурации приложения.
        /// </summary>
        private readonly IConfiguration _configuration;

        /// <summary>
        /// Конструктор для сервиса данных.
        /// </summary>
        public DataService(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        /// <inheritdoc />
        public ISqlSugarClient Connection
        {
            get
            {
                // Every read of this property builds a separate client. Auto-close opens and
                // closes the connection around each command, and primary keys come from attributes
                // on the entity classes.
                return new SqlSugarClient(new ConnectionConfig
                {
                    ConnectionString = _configuration.GetConnectionString("DefaultConnection")!,
                    DbType = DbType.MySql,
                    IsAutoCloseConnection = true,
                    InitKeyType = InitKeyType.Attribute
                }, db =>
                {
                    // The flag is read again each time a client is built, so hooks are attached
                    // only to clients created while it is true.
                    var isDebug = _configuration.GetValue<bool>("Development:IsDebugMode");

                    if (isDebug)
                    {
                        // Logs the SQL text and then each parameter on its own line before the
                        // command runs.
                        db.Aop.OnLogExecuting = (sql, pars) =>
                        {
                            Log.Logger.Information("Executing SQL: {SqlQuery}", sql);
                            foreach (var par in pars)
                            {
                                Log.Logger.Information("Param: {ParamName} = {ParamValue}", par.ParameterName,
                                    par.Value);
                            }
                        };

                        db.Aop.OnLogExecuted = (sql, pars) => { Log.Logger.Information("Executed SQL: {SqlQuery}", sql); };

                        db.Aop.OnError = (ex) => { Log.Logger.Error("SQL Error: {ExceptionMessage}", ex.Message); };
                    }
                });
            }
        }

        /// <inheritdoc />
        public async Task<IEnumerable<T>> GetAllAsync<T>() where T : class, new()
        {
            return await Connection.Queryable<T>().ToListAsync();
        }

        /// <inheritdoc />
        public async Task<T?> GetByIdAsync<T>(string id) where T : class, new()
        {
            // Looks the row up by the primary key declared through the entity's attributes.
            return await Connection.Queryable<T>().InSingleAsync(id);
        }

        /// <inheritdoc />
        public async Task<IEnumerable<T>> GetByColumnValueAsync<T>(string columnName, object value)
            where T : class, new()
        {
            // Wraps the single pair in a dictionary so both reads share one filtering path.
            return await GetByColumnsValuesAsync<T>(new Dictionary<string, object> { { columnName, value } });
        }

        /// <inheritdoc />
        public async Task<IEnumerable<T>> GetByColumnsValuesAsync<T>(Dictionary<string, object> columnsValues)
            where T : class, new()
        {
            var conditions = new List<IConditionalModel>();
            foreach (var kv in columnsValues)
            {
                // The value is compared as its ToString text, so the database sees a string rather
                // than the original type.
                conditions.Add(new ConditionalModel
                {
                    FieldName = kv.Key,
                    ConditionalType = ConditionalType.Equal,
                    FieldValue = kv.Value.ToString()
                });
            }

            return await Connection.Queryable<T>()
                .Where(conditions)
                .ToListAsync();
        }

        /// <inheritdoc />
        public async Task<T> CreateAsync<T>(T entity) where T : class, new()
        {
            using (var _db = Connection)
            {
                // Returns the entity as inserted, including values the database generated.
                return await _db.Insertable(entity).ExecuteReturnEntityAsync();
            }
        }

        /// <inheritdoc />
        public async Task CreateMultipleAsync<T>(IEnumerable<T> entities) where T : class, new()
        {
            using (var _db = Connection)
            {
                // Materializing to an array sends all entities as one insert operation, without a
                // transaction of its own.
                await _db.Insertable(entities.ToArray())
                    .ExecuteCommandAsync();
            }
        }

        /// <inheritdoc />
        public async Task CreateMultipleTranAsync<T>(IEnumerable<T> entities) where T : class, new()
        {
            const int batchSize = 10000;
            var semaphore = new SemaphoreSlim(5);

            var entitiesList = entities.ToList();
            // Rounds up so a partial batch still runs. For example, 25000 entities give ceil(2.5)
            // = 3 batches of 10000, 10000 and 5000, while zero entities give no batches.
            int totalBatches = (int)Math.Ceiling((double)entitiesList.Count / batchSize);

            var tasks = new List<Task>();

            try
            {
                for (int i = 0; i < totalBatches; i++)
                {
                    // Each batch is copied into its own list before the task is created, so every
                    // closure works on a fixed slice.
                    var batch = entitiesList.Skip(i * batchSize).Take(batchSize).ToList();

                    // Waiting here before starting the task makes the loop pause while five
                    // batches are in flight.
                    await semaphore.WaitAsync();

                    tasks.Add(Task.Run(async () =>
                    {
                        try
                        {
                            // Each batch gets its own client and transaction. A failing batch
                            // rolls back only its own rows, and batches already committed stay
                            // committed.
                            using (var _db = Connection)
                            {
                                await _db.Ado.BeginTranAsync();
                                try
                                {
                                    await _db.Insertable(batch)
                                        .ExecuteCommandAsync();
                                    await _db.Ado.CommitTranAsync();
                                }
                                catch
                                {
                                    await _db.Ado.RollbackTranAsync();
                                    throw;
                                }
                            }
                        }
                        finally
                        {
                            // Released in finally, so a failed batch still frees its slot for the
                            // remaining batches.
                            semaphore.Release();
                        }
                    }));
                }

                await Task.WhenAll(tasks);
            }
            catch (Exception ex)
            {
                // The rethrown exception keeps only the message of the failure that WhenAll
                // surfaced.
                throw new Exception("Ошибка вставки данных: " + ex.Message);
            }
        }

        /// <inheritdoc />
        public async Task UpdateAsync<T>(T entity) where T : class, new()
        {
            using (var _db = Connection)
            {
                // Updates the row matched by the entity's primary key.
                await _db.Updateable(entity).ExecuteCommandAsync();
            }
        }

        /// <inheritdoc />
        public async Task UpdateMultipleAsync<T>(IEnumerable<T> entities) where T : class, new()
        {
            using (var _db = Connection)
            {
                await _db.Updateable(entities.ToArray()).ExecuteCommandAsync();
            }
        }

        /// <inheritdoc />
        public async Task DeleteAsync<T>(string id) where T : class, new()
        {
            using (var _db = Connection)
            {
                // Deletes the row whose primary key equals id.
                await _db.Deleteable<T>().In(id).ExecuteCommandAsync();
            }
        }

        /// <inheritdoc />
        public async Task DeleteByColumnValueAsync<T>(string columnName, object value) where T : class, new()
        {
            // The column name is interpolated into the SQL text, so only letters, digits and
            // underscores are allowed. For example, "user_id" passes, while "id; x" or an empty
            // name throws.
            if (string.IsNullOrEmpty(columnName) || !columnName.All(c => char.IsLetterOrDigit(c) || c == '_'))
            {
                throw new ArgumentException("Invalid column name.", nameof(columnName));
            }

            using (var _db = Connection)
            {
                // The value travels as the @value parameter, not as SQL text.
                await _db.Deleteable<T>().Where($"{columnName} = @value", new { value })
                    .ExecuteCommandAsync();
            }
        }
    }
}
