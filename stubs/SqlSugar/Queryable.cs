// Stand-in for the SqlSugar ORM, which can't be had here: queries. Conditions on columns become SQL;
// lambda conditions and joins are evaluated on the rows that the SQL loaded.
using System.Linq.Expressions;
using System.Runtime.CompilerServices;

namespace SqlSugar
{
    public class SugarQueryable<T> where T : class, new()
    {
        private readonly AdoProvider _ado;
        private readonly EntityInfo _entity = EntityInfo.Of(typeof(T));
        private readonly List<string> _sqlConditions = [];
        private readonly List<SugarParameter> _parameters = [];
        private readonly List<Func<T, bool>> _predicates = [];

        internal SugarQueryable(AdoProvider ado)
        {
            _ado = ado;
        }

        public SugarQueryable<T> Where(List<IConditionalModel> conditionalModels)
        {
            foreach (var condition in conditionalModels.Cast<ConditionalModel>())
            {
                var name = $"@c{_parameters.Count}";
                // Each condition becomes an equality test whatever its ConditionalType, whereas
                // SqlSugar applies the type given, such as Like or GreaterThan.
                _sqlConditions.Add($"`{condition.FieldName.Replace("`", "``")}` = {name}");
                _parameters.Add(new SugarParameter(name, condition.FieldValue));
            }

            return this;
        }

        /// <summary>
        /// Lambda conditions are compiled and applied in memory to every row that the SQL loaded,
        /// whereas SqlSugar translates them into the SQL WHERE clause.
        /// </summary>
        public SugarQueryable<T> Where(Expression<Func<T, bool>> expression)
        {
            _predicates.Add(expression.Compile());
            return this;
        }

        public async Task<List<T>> ToListAsync()
        {
            var sql = $"SELECT * FROM {_entity.Quoted}";
            if (_sqlConditions.Count > 0)
            {
                sql += " WHERE " + string.Join(" AND ", _sqlConditions);
            }

            var rows = await _ado.ExecuteAsync(sql, _parameters.ToArray(), async command =>
            {
                var list = new List<T>();
                using var reader = await command.ExecuteReaderAsync();
                var columns = _entity.ColumnsOf(reader);
                while (await reader.ReadAsync())
                {
                    var row = new T();
                    _entity.Fill(row, reader, columns);
                    list.Add(row);
                }

                return list;
            });
            return rows.Where(row => _predicates.All(p => p(row))).ToList();
        }

        public async Task<T?> FirstAsync() => (await ToListAsync()).FirstOrDefault();

        public async Task<T?> InSingleAsync(object pkValue)
        {
            var name = $"@c{_parameters.Count}";
            _sqlConditions.Add($"{_entity.KeyOrThrow.Quoted} = {name}");
            _parameters.Add(new SugarParameter(name, pkValue));
            return await FirstAsync();
        }
    }

    public class SugarQueryable<T1, T2> where T1 : class, new() where T2 : class, new()
    {
        private readonly AdoProvider _ado;
        private readonly Func<T1, T2, JoinQueryInfos> _join;
        private readonly List<Func<T1, T2, bool>> _predicates = [];

        internal SugarQueryable(AdoProvider ado, Func<T1, T2, JoinQueryInfos> join)
        {
            _ado = ado;
            _join = join;
        }

        public SugarQueryable<T1, T2> Where(Expression<Func<T1, T2, bool>> expression)
        {
            _predicates.Add(expression.Compile());
            return this;
        }

        public SugarSelectQueryable<TResult> Select<TResult>(Expression<Func<T1, T2, TResult>> expression)
        {
            var select = expression.Compile();
            // Both tables are loaded in full and joined in memory, whereas SqlSugar sends a single
            // SQL join to the database.
            return new SugarSelectQueryable<TResult>(async () =>
            {
                var lefts = await new SugarQueryable<T1>(_ado).ToListAsync();
                var rights = await new SugarQueryable<T2>(_ado).ToListAsync();
                // A left join: a left row without a match meets a right row whose columns are all empty, as SQL's NULLs.
                var empty = (T2)RuntimeHelpers.GetUninitializedObject(typeof(T2));
                return lefts
                    .SelectMany(left =>
                    {
                        var matches = rights.Where(right => _join(left, right).IsMatch).ToList();
                        if (matches.Count == 0)
                        {
                            matches.Add(empty);
                        }

                        return matches.Select(right => (left, right));
                    })
                    .Where(pair => _predicates.All(p => p(pair.left, pair.right)))
                    .Select(pair => select(pair.left, pair.right))
                    .ToList();
            });
        }
    }

    public class SugarSelectQueryable<TResult>
    {
        private readonly Func<Task<List<TResult>>> _load;

        internal SugarSelectQueryable(Func<Task<List<TResult>>> load)
        {
            _load = load;
        }

        public Task<List<TResult>> ToListAsync() => _load();
    }
}
