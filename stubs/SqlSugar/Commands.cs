// Stand-in for the SqlSugar ORM, which can't be had here: INSERT, UPDATE and DELETE by the mapped columns.
namespace SqlSugar
{
    public class Insertable<T> where T : class, new()
    {
        private const int RowsPerStatement = 500;
        private readonly AdoProvider _ado;
        private readonly T[] _entities;
        private readonly EntityInfo _entity = EntityInfo.Of(typeof(T));

        internal Insertable(AdoProvider ado, T[] entities)
        {
            _ado = ado;
            _entities = entities;
        }

        public async Task<int> ExecuteCommandAsync()
        {
            var count = 0;
            var columns = string.Join(", ", _entity.Columns.Select(c => c.Quoted));
            foreach (var chunk in _entities.Chunk(RowsPerStatement))
            {
                var parameters = new List<SugarParameter>();
                var rows = chunk.Select(row => "(" + string.Join(", ", _entity.Columns.Select(c =>
                {
                    var name = $"@p{parameters.Count}";
                    parameters.Add(new SugarParameter(name, c.GetValue(row)));
                    return name;
                })) + ")").ToList();
                count += await _ado.ExecuteCommandAsync(
                    $"INSERT INTO {_entity.Quoted} ({columns}) VALUES {string.Join(", ", rows)}", parameters.ToArray());
            }

            return count;
        }

        /// <summary>
        /// This stub returns the first entity exactly as it was passed in, while SqlSugar fills a
        /// generated identity key into the entity it returns.
        /// </summary>
        public async Task<T> ExecuteReturnEntityAsync()
        {
            await ExecuteCommandAsync();
            return _entities[0];
        }
    }

    public class Updateable<T> where T : class, new()
    {
        private readonly AdoProvider _ado;
        private readonly T[] _entities;
        private readonly EntityInfo _entity = EntityInfo.Of(typeof(T));

        internal Updateable(AdoProvider ado, T[] entities)
        {
            _ado = ado;
            _entities = entities;
        }

        public async Task<int> ExecuteCommandAsync()
        {
            var key = _entity.KeyOrThrow;
            var columns = _entity.Columns.Where(c => c != key).ToList();
            var sql = $"UPDATE {_entity.Quoted} SET {string.Join(", ", columns.Select((c, i) => $"{c.Quoted} = @p{i}"))} WHERE {key.Quoted} = @key";
            var count = 0;
            foreach (var row in _entities)
            {
                var parameters = columns.Select((c, i) => new SugarParameter($"@p{i}", c.GetValue(row)))
                    .Append(new SugarParameter("@key", key.GetValue(row)))
                    .ToArray();
                count += await _ado.ExecuteCommandAsync(sql, parameters);
            }

            return count;
        }
    }

    public class Deleteable<T> where T : class, new()
    {
        private readonly AdoProvider _ado;
        private readonly EntityInfo _entity = EntityInfo.Of(typeof(T));
        private string _where = "1 = 0";
        private SugarParameter[] _parameters = [];

        internal Deleteable(AdoProvider ado)
        {
            _ado = ado;
        }

        public Deleteable<T> In(object primaryKeyValue)
        {
            _where = $"{_entity.KeyOrThrow.Quoted} = @key";
            _parameters = [new SugarParameter("@key", primaryKeyValue)];
            return this;
        }

        /// <summary>A SQL condition with its parameters as the properties of an object: Where("a = @value", new { value }).</summary>
        public Deleteable<T> Where(string whereSql, object parameters)
        {
            _where = whereSql;
            _parameters = parameters.GetType().GetProperties()
                .Select(p => new SugarParameter("@" + p.Name, p.GetValue(parameters)))
                .ToArray();
            return this;
        }

        public Task<int> ExecuteCommandAsync() =>
            _ado.ExecuteCommandAsync($"DELETE FROM {_entity.Quoted} WHERE {_where}", _parameters);
    }
}
