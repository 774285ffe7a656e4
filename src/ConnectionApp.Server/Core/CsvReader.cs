/*
 * Reads an uploaded CSV file into rows, each a dictionary from header name to cell text. ReadAsync
 * decodes the upload as windows-1251 up to the first empty line, and DetectDelimiter picks the
 * separator from those lines. ParseLinesToObjectsArray drops the given line indices, takes the
 * first remaining line as headers and maps the rest. The result is kept in a field and exposed
 * through Data.
 */
using System.Text;

namespace ConnectionApp.Server.Core
{
    public class CsvReader
    {
        /// <summary>
        /// Holds the rows from the last ReadAsync and stays empty until then.
        /// </summary>
        private List<Dictionary<string, string>> _data = new();

        public CsvReader() { }

        private char DetectDelimiter(List<string> lines)
        {
            // Возможные разделители
            char[] delimiters = { ',', ';', '\t', '|', ':' };

            var sampleLines = lines.Take(20); // Анализируем первые 20 строк

            // Подсчитываем количество вхождений каждого разделителя
            var delimiterCounts = delimiters.Select(d => sampleLines.Sum(line => line.Count(c => c == d))).ToList();

            // Возвращаем разделитель с наибольшим количеством вхождений
            int maxCount = delimiterCounts.Max();
            // IndexOf returns the first maximum, so ties go to the earlier delimiter in the array.
            // When no candidate occurs at all, as with no lines, the comma is chosen.
            return delimiters[delimiterCounts.IndexOf(maxCount)];
        }

        private List<Dictionary<string, string>> ParseLinesToObjectsArray(List<string> lines, char delimiter, List<int> linesToDelete)
        {
            try
            {
                // Indices are 0-based positions among the read lines, header line included, so
                // passing 0 makes the next line the header.
                var validLines = lines.Where((line, index) => !linesToDelete.Contains(index)).ToArray();

                if (validLines.Length == 0)
                    return new List<Dictionary<string, string>>();

                // Определяем заголовки по первой строке
                var headers = validLines[0].Trim().Split(delimiter);

                var res = new List<Dictionary<string, string>>();

                // Обрабатываем			
                foreach (var line in validLines.Skip(1))
                {
                    var values = line.Trim().Split(delimiter);

                    // пропускаем строки, в которых все значения пустые
                    if (!values.All(string.IsNullOrWhiteSpace))
                    {
                        var row = new Dictionary<string, string>();
                        for (int i = 0; i < headers.Length; i++)
                        {
                            string key = headers[i].Replace("/", "_");
                            // Missing trailing cells become null and cells beyond the header count
                            // are dropped; a repeated header key keeps the later column's value.
                            row[key] = values.Length > i ? values[i] : null;
                        }
                        res.Add(row);
                    }
                }

                return res;
            }
            catch (Exception ex)
            {
                // Any parse failure is only logged and turns into an empty result.
                Console.WriteLine(ex.Message);
                return new List<Dictionary<string, string>>();
            }
        }

        public async Task<CsvReader> ReadAsync(IFormFile? file, List<int>? linesToDelete = null)
        {
            if (file == null || file.Length == 0)
                throw new FileNotFoundException("File cannot be null or empty.");

            linesToDelete ??= new List<int>(); // Если список не передан, создаем пустой

            // The code-pages provider must be registered before windows-1251 can be obtained on
            // .NET Core.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            Encoding enc = Encoding.GetEncoding("windows-1251");
            using (var reader = new StreamReader(file.OpenReadStream(), enc))
            {
                var lines = new List<string>();
                string? line;

                //read lines from file up to the first empty line
                while (!string.IsNullOrEmpty(line = await reader.ReadLineAsync()))
                    lines.Add(line.Trim());

                char delim = DetectDelimiter(lines); //detect delimiter in CSV
                _data = ParseLinesToObjectsArray(lines, delim, linesToDelete); //get list of rows

            }
            return this;
        }

        public List<Dictionary<string, string>> Data
        {
            get { return _data; }
        }
    }
}
