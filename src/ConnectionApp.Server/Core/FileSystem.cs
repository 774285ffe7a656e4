/*
 * Static helpers that write, read and delete files addressed by paths relative to a data folder
 * under the process's current working directory. Writing creates any missing parent directories
 * and rethrows errors after logging them. Reading returns an empty array for a missing file.
 * Deleting ignores missing files and only logs failures.
 */
namespace ConnectionApp.Server.Core
{
    public class FileSystem
    {
        /// <summary>
        /// Base folder name, combined with the current directory on every call, so the location
        /// follows the working directory at call time.
        /// </summary>
        private static string root = "data";

        public static async Task WriteBytesAsync(string filePath, byte[] byteArray)
        {
            var currentDir = Directory.GetCurrentDirectory();
            var rootDir = Path.Combine(currentDir, root);
            var fullPath = Path.Combine(rootDir, filePath);

            try
            {
                // Создаем директорию, если не существует
                CreateDirectoryIfNotExists(Path.GetDirectoryName(fullPath)!);

                // Записываем байты в файл
                await File.WriteAllBytesAsync(fullPath, byteArray);
            } catch (Exception ex)
            {
                // Обработка ошибок
                Console.WriteLine("Произошла ошибка при записи в файл: " + ex.Message);
                throw;
            }
        }

        public static async Task<byte[]> ReadBytesAsync(string filePath)
        {
            var currentDir = Directory.GetCurrentDirectory();
            var rootDir = Path.Combine(currentDir, root);
            var fullPath = Path.Combine(rootDir, filePath);

            try
            {
                // A missing file and an existing empty file both give an empty array, so callers
                // cannot tell them apart from the result.
                if (!File.Exists(fullPath))
                    return new byte[0];

                // Асинхронное чтение файла в массив байтов
                var byteArray = await File.ReadAllBytesAsync(fullPath);

                return byteArray;
            }
            catch (Exception ex)
            {
                // Обработка ошибок
                Console.WriteLine("Произошла ошибка при чтении файла: " + ex.Message);
                throw;
            }
        }

        public static async Task DeleteFileAsync(string filePath)
        {
            var currentDir = Directory.GetCurrentDirectory();
            var rootDir = Path.Combine(currentDir, root);
            var fullPath = Path.Combine(rootDir, filePath);

            try
            {
                // Проверяем вручную, существует ли файл
                if (File.Exists(fullPath))
                {
                    // Удаляем файл блокирующим вызовом
                    await Task.Run(() => File.Delete(fullPath));
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so the caller's task completes normally even if
                // nothing was deleted.
                Console.WriteLine("Произошла ошибка при удалении файла: " + ex.Message);
            }
        }

        /// <summary>
        /// Directory.CreateDirectory builds every missing intermediate folder, so nested relative
        /// paths work in one call.
        /// </summary>
        private static void CreateDirectoryIfNotExists(string path)
        {
            // Проверяем, существует ли директория
            if (!Directory.Exists(path))
                // Создаем директорию
                Directory.CreateDirectory(path);
        }
    }
}
