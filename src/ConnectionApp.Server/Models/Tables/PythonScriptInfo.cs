/*
 * Maps the python_scripts table. Each new object gets a fresh GUID string as its id key.
 */
using SqlSugar;

namespace ConnectionApp.Server.Models.Tables
{
    [SugarTable("python_scripts")]
    public class PythonScriptInfo
    {
        public PythonScriptInfo()
        {
            Id = Guid.NewGuid().ToString();
        }

        [SugarColumn(IsPrimaryKey = true, ColumnName = "id", Length = 38)]
        public string Id { get; set; }
    }
}
