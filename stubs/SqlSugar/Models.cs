// Stand-in for the SqlSugar ORM, which can't be had here: settings, conditions and join descriptions.
namespace SqlSugar
{
    /// <summary>
    /// These enums hold one member each, whereas SqlSugar's own DbType, JoinType and
    /// ConditionalType offer many more, such as SqlServer, Inner or Like.
    /// </summary>
    public enum DbType { MySql }

    public enum InitKeyType { Attribute }

    public enum JoinType { Left }

    public enum ConditionalType { Equal }

    public class ConnectionConfig
    {
        public string ConnectionString { get; set; } = string.Empty;
        public DbType DbType { get; set; }
        public bool IsAutoCloseConnection { get; set; }
        public InitKeyType InitKeyType { get; set; }
    }

    public interface IConditionalModel
    {
    }

    public class ConditionalModel : IConditionalModel
    {
        public string FieldName { get; set; } = string.Empty;
        public ConditionalType ConditionalType { get; set; }
        public string? FieldValue { get; set; }
    }

    public class JoinQueryInfos
    {
        public JoinQueryInfos(JoinType joinType, bool isMatch)
        {
            JoinType = joinType;
            IsMatch = isMatch;
        }

        public JoinType JoinType { get; }
        public bool IsMatch { get; }
    }

    public class SugarParameter
    {
        public SugarParameter(string parameterName, object? value)
        {
            ParameterName = parameterName;
            Value = value;
        }

        public string ParameterName { get; }
        public object? Value { get; }
    }

    public class AopProvider
    {
        public Action<string, SugarParameter[]>? OnLogExecuting { get; set; }
        public Action<string, SugarParameter[]>? OnLogExecuted { get; set; }
        public Action<Exception>? OnError { get; set; }
    }
}
