// Stand-in for the SqlSugar ORM, which can't be had here: the attributes that map a class to a table.
namespace SqlSugar
{
    [AttributeUsage(AttributeTargets.Class)]
    public class SugarTable : Attribute
    {
        public SugarTable(string tableName)
        {
            TableName = tableName;
        }

        public string TableName { get; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class SugarColumn : Attribute
    {
        public bool IsPrimaryKey { get; set; }
        public string? ColumnName { get; set; }
        public int Length { get; set; }
        public bool IsNullable { get; set; }
        public string? ColumnDataType { get; set; }
        public bool IsJson { get; set; }
        public bool IsIgnore { get; set; }
    }
}
