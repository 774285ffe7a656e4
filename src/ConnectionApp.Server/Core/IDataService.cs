using SqlSugar;

namespace ConnectionApp.Server.Core
{
    /// <summary>
    /// Reads and writes the tables of the database.
    /// </summary>
    public interface IDataService
    {
        /// <summary>
        /// A new client of the database.
        /// </summary>
        ISqlSugarClient Connection { get; }

        /// <summary>
        /// All rows of a table.
        /// </summary>
        Task<IEnumerable<T>> GetAllAsync<T>() where T : class, new();

        /// <summary>
        /// The row with this primary key, or null.
        /// </summary>
        Task<T?> GetByIdAsync<T>(string id) where T : class, new();

        /// <summary>
        /// The rows whose column holds this value.
        /// </summary>
        Task<IEnumerable<T>> GetByColumnValueAsync<T>(string columnName, object value) where T : class, new();

        /// <summary>
        /// The rows whose columns all hold these values.
        /// </summary>
        Task<IEnumerable<T>> GetByColumnsValuesAsync<T>(Dictionary<string, object> columnsValues) where T : class, new();

        /// <summary>
        /// Inserts a row and returns it.
        /// </summary>
        Task<T> CreateAsync<T>(T entity) where T : class, new();

        /// <summary>
        /// Inserts rows.
        /// </summary>
        Task CreateMultipleAsync<T>(IEnumerable<T> entities) where T : class, new();

        /// <summary>
        /// Inserts rows in batches, each in a transaction.
        /// </summary>
        Task CreateMultipleTranAsync<T>(IEnumerable<T> entities) where T : class, new();

        /// <summary>
        /// Updates a row by its primary key.
        /// </summary>
        Task UpdateAsync<T>(T entity) where T : class, new();

        /// <summary>
        /// Updates rows by their primary keys.
        /// </summary>
        Task UpdateMultipleAsync<T>(IEnumerable<T> entities) where T : class, new();

        /// <summary>
        /// Deletes the row with this primary key.
        /// </summary>
        Task DeleteAsync<T>(string id) where T : class, new();

        /// <summary>
        /// Deletes the rows whose column holds this value.
        /// </summary>
        Task DeleteByColumnValueAsync<T>(string columnName, object value) where T : class, new();
    }
}
