/*
 * Renders objects as an HTML table string by reflection. Header cells come from the public
 * property names of the first item's runtime type, and each row reads that item's own properties.
 */
using System.Net;
using System.Reflection;
using System.Text;

namespace ConnectionApp.Server.Core;

public static class HtmlExport
{
    public static string Create<T>(IEnumerable<T> data) where T : class
    {
        StringBuilder builder = new StringBuilder();

        // An empty sequence yields an empty string rather than an empty table.
        if (data.Any())
        {
            builder.Append("<table border='1' cellpadding='5' cellspacing='0'>");

            // Получаем тип объекта из первого элемента
            var first = data.First();
            Type type = first.GetType();

            // Получаем все свойства типа
            PropertyInfo[] properties = type.GetProperties();

            // Добавляем заголовки столбцов
            builder.Append("<thead><tr>");
            foreach (PropertyInfo property in properties)
            {
                builder.AppendFormat("<th>{0}</th>", WebUtility.HtmlEncode(property.Name));
            }
            builder.Append("</tr></thead>");

            // Добавляем строки таблицы
            builder.Append("<tbody>");
            foreach (var item in data) // Перебираем каждый элемент коллекции
            {
                builder.Append("<tr>");

                foreach (PropertyInfo property in item.GetType().GetProperties()) // Выводим значения свойств
                {
                    var value = property.GetValue(item);
                    // Null values show as N/A. Other values and the headers are HTML-encoded, so
                    // text like <b> appears literally instead of as markup.
                    builder.AppendFormat("<td>{0}</td>", value == null ? "N/A" : WebUtility.HtmlEncode(value.ToString()));
                }

                builder.Append("</tr>");
            }
            builder.Append("</tbody>");

            builder.Append("</table>"); // Конец таблицы
        }

        return builder.ToString();
    }
}
