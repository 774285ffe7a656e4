// Stand-in for the SqlSugar ORM, which can't be had here: how a class's SugarTable and SugarColumn
// attributes map it to a table, its columns and its rows.
using System.Collections.Concurrent;
using System.Data.Common;
using System.Reflection;
using System.Text.Json;

namespace SqlSugar
{
    internal sealed class ColumnInfo
    {
        public ColumnInfo(PropertyInfo property, SugarColumn attribute)
        {
            Property = property;
            Attribute = attribute;
            Name = attribute.ColumnName ?? property.Name;
        }

        public PropertyInfo Property { get; }
        public SugarColumn Attribute { get; }
        public string Name { get; }
        public string Quoted => $"`{Name}`";

        public object? GetValue(object entity)
        {
            var value = Property.GetValue(entity);
            return Attribute.IsJson && value != null ? JsonSerializer.Serialize(value, Property.PropertyType) : value;
        }

        public void SetValue(object entity, object value)
        {
            var type = Nullable.GetUnderlyingType(Property.PropertyType) ?? Property.PropertyType;
            if (value is DBNull)
            {
                Property.SetValue(entity, null);
            }
            else if (Attribute.IsJson)
            {
                Property.SetValue(entity, JsonSerializer.Deserialize((string)value, Property.PropertyType));
            }
            else if (type == typeof(DateTimeOffset))
            {
                Property.SetValue(entity, new DateTimeOffset(DateTime.SpecifyKind((DateTime)value, DateTimeKind.Utc)));
            }
            else
            {
                Property.SetValue(entity, Convert.ChangeType(value, type));
            }
        }

        public string SqlDefinition()
        {
            var type = Nullable.GetUnderlyingType(Property.PropertyType) ?? Property.PropertyType;
            // Column types here cover only string, int, float, bool and the two date types, and
            // any other type throws. SqlSugar's own CodeFirst also maps types such as long, double
            // and decimal.
            var dataType = Attribute.ColumnDataType
                ?? (Attribute.IsJson ? "json"
                : type == typeof(string) ? $"varchar({(Attribute.Length > 0 ? Attribute.Length : 255)})"
                : type == typeof(int) ? "int"
                : type == typeof(float) ? "float"
                : type == typeof(bool) ? "tinyint(1)"
                : type == typeof(DateTime) || type == typeof(DateTimeOffset) ? "datetime"
                : throw new NotSupportedException($"No column type for {type.Name}"));
            return $"{Quoted} {dataType} {(Attribute.IsNullable ? "NULL" : "NOT NULL")}";
        }
    }

    internal sealed class EntityInfo
    {
        private static readonly ConcurrentDictionary<Type, EntityInfo> Cache = new();

        private EntityInfo(Type type)
        {
            TableName = type.GetCustomAttribute<SugarTable>()?.TableName ?? type.Name;
            Columns = type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.CanWrite)
                .Select(p => new ColumnInfo(p, p.GetCustomAttribute<SugarColumn>() ?? new SugarColumn()))
                .Where(c => !c.Attribute.IsIgnore)
                .ToList();
            Key = Columns.FirstOrDefault(c => c.Attribute.IsPrimaryKey);
        }

        public string TableName { get; }
        public string Quoted => $"`{TableName}`";
        public List<ColumnInfo> Columns { get; }
        public ColumnInfo? Key { get; }

        public ColumnInfo KeyOrThrow => Key ?? throw new InvalidOperationException($"{TableName} has no primary key");

        public static EntityInfo Of(Type type) => Cache.GetOrAdd(type, t => new EntityInfo(t));

        /// <summary>The mapped column of each field of the reader, or null where none is.</summary>
        public ColumnInfo?[] ColumnsOf(DbDataReader reader) =>
            Enumerable.Range(0, reader.FieldCount)
                .Select(i => Columns.FirstOrDefault(c => string.Equals(c.Name, reader.GetName(i), StringComparison.OrdinalIgnoreCase)))
                .ToArray();

        public void Fill(object entity, DbDataReader reader, ColumnInfo?[] columns)
        {
            for (int i = 0; i < columns.Length; i++)
            {
                columns[i]?.SetValue(entity, reader.GetValue(i));
            }
        }
    }
}
