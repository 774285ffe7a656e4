/*
 * Builds delimiter-separated text by reflection. The header row lists the public property names of
 * the first item's runtime type. Each following row reads that item's own properties. Every line
 * ends with CRLF, and every field, the last included, is followed by the delimiter.
 */
using System.Reflection;
using System.Text;

namespace ConnectionApp.Server.Core;

public class CsvExport
{
    public static string Create<T>(IEnumerable<T> data, string devider = ";") where T : class
    {
        StringBuilder builder = new StringBuilder();

        // An empty sequence yields an empty string, with no header row.
        if (data.Any())
        {
            // Получаем тип объекта из первого элемента
            var first = data.First();
            Type type = first.GetType();

            // Получаем все свойства типа
            PropertyInfo[] properties = type.GetProperties();

            // Добавляем заголовки столбцов
            foreach (PropertyInfo property in properties)
            {
                builder.Append(property.Name);
                builder.Append(devider);
            }

            builder.Append("\r\n");

            // Перебираем каждый элемент коллекции
            foreach (var item in data)
            {
                // Выводим значения свойств
                foreach (PropertyInfo property in item.GetType().GetProperties())
                {
                    // A property named length in any letter case has its decimal mark rewritten:
                    // with the "," delimiter 2,5 becomes 2.5, with any other delimiter 2.5 becomes
                    // 2,5; a null value writes nothing.
                    if (property.Name.Trim().ToLower() == "length")
                    {
                        if (devider == ",")
                        {
                            builder.Append(property.GetValue(item)?.ToString()?.Replace(",", "."));
                        }
                        else
                        {
                            builder.Append(property.GetValue(item)?.ToString()?.Replace(".", ","));
                        }
                    }
                    else
                    {
                        // Other values go in through their ToString form, and null adds an empty
                        // field.
                        builder.Append(property.GetValue(item));
                    }

                    builder.Append(devider);
                }

                builder.Append("\r\n");
            }
        }

        return builder.ToString();
    }
}
