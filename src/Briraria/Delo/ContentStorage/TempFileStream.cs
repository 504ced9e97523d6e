using System;
using System.IO;
using Briraria.Delo.Common;

namespace Briraria.Delo.ContentStorage
{

    /// <summary>
    /// Класс-обертка для FileStream, с имплементацией закрытия файла методов и удалением временного файла.
    /// </summary>
    public class TempFileStream : FileStream
    {
        /// <summary>
        /// Путь к временному файлу.
        /// </summary>
        private String tempFilePath;

        /// <summary>
        /// The file at path is deleted when the stream is closed, so it must be a temporary copy
        /// that nothing else needs.
        /// </summary>
        public TempFileStream(String path, FileMode mode, FileAccess access)
            : base(path, mode, access)
        {
            AppTrace.Verbose("Создан файловый поток с временным файлом {0}.", path);
            tempFilePath = path;
        }

        /// <summary>
        /// Dispose also calls Close, so both a using block and an explicit Close remove the file; a
        /// failed delete is only logged.
        /// </summary>
        public override void Close()
        {
            base.Close();

            try
            {
                if (File.Exists(tempFilePath))
                {
                    File.Delete(tempFilePath);
                }
            }
            catch (Exception ex)
            {
                AppTrace.Err("Ошибка при удалении временных файлов в каталоге-шлюзе: {0}", ex.Message);
            }
        }
    }
}
