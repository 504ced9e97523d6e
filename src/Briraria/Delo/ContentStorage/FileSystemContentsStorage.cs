/*
 * Implementations of IContentStorage that move file contents between caller streams and several
 * backings: a server folder reached through a gate directory and copy procedures, a configured
 * storage volume opened directly, and database rows or blobs written in chunks. Every database
 * call goes through WorkContext.Current.Head, which runs named commands and queries. Reads that
 * use a Fill callback keep the destination stream in an instance field, set it before the query
 * and clear it in finally, so one instance must not serve two such reads at once. Writes read the
 * source in buffer-sized pieces and send one command per piece.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Briraria.Delo.Abstractions;
using Briraria.Delo.Common;
using Briraria.Platform.Fdulz.Abstractions;
using Microsoft.Extensions.DependencyInjection;

namespace Briraria.Delo.ContentStorage
{
    /// <summary>
    /// Хранилище, которое переносит содержимое хранилища отличного от таблицы БД, 
    /// подготавливаем файл на диске сервера БД и запускает хранимую выполняющую коипрование файлов между локальной файловой системой сервера БД и каталогом-шлюзом, 
    /// которые лежат на одном томе.
    /// В GatePath обязательно задется полный путь, т.к. он не может быть найден по пути отностильно каталога вызвавшей сборки.
    /// </summary>
    public class FileSystemContentsStorage : IContentStorage
    {
        /// <summary>
        /// Direction codes passed as ADIRECTION to sp_briraria_copyfile: 0 copies from the gate
        /// folder into storage, 1 copies from storage into the gate folder.
        /// </summary>
        private const int COPY_TO_STORAGE = (0);
        private const int COPY_FROM_STORAGE = (1);

        /// <summary>
        /// Local path of the gate directory; each gate file is named by a fresh GUID and combined
        /// with this path.
        /// </summary>
        private String _gatePath;

        /// <summary>
        /// The path is stored as given and is first used when a gate file is created or opened.
        /// </summary>
        public FileSystemContentsStorage(String GatePath)
        {
            _gatePath = GatePath;
            AppTrace.Verbose("Создан интерфейс хранилища файлов. GATEPATH = {0}", _gatePath);
        }

        /// <summary>
        /// Looks up the storage file name for the id, has the server procedure copy that file into
        /// the gate directory under a new name, then copies the gate file into the destination.
        /// </summary>
        public void ReadToStream(String id, Stream destination)
        {
            // The StorageFileSystemFilename query maps the id to the stored file path that the
            // copy procedure reads from.
            var FullPath =(string) WorkContext.Current.Head.FetchScalar("StorageFileSystemFilename", id);

            //Место на сервере БД откуда копируем (под GATE_DIR конфигурации).
            var SrcPath = Guid.NewGuid().ToString();

            //Копируем на локальный диск.	             
            var args = new CmdArguments
                           {
                               { "AFILEFROM", SrcPath + "?" }, // Избегаем tail соединения с токеном таким образом.
                               { "AFILETO", FullPath + "?" },
                               { "ADIRECTION", COPY_FROM_STORAGE },
                               { "AOWNER", "?" },
                               { "ARESULT", "".PadRight(255) }
                           };

            // The procedure writes its status into ARESULT, which was filled with 255 spaces
            // before the call.
            WorkContext.Current.Head.Execute("sp_briraria_copyfile", args);

            // Success is "0", followed by a NUL character where the server gives one (PostgreSQL text
            // cannot hold it); any other text is treated as a failure and echoed in the exception.
            if (((string)args["ARESULT"]).TrimEnd('\0') != "0")
            {
                // AppTrace.Err builds the exception that is thrown; the message carries the raw
                // result text.
                throw AppTrace.Err("Ошибка при выполнении операции копирования файла из хранилища: {0}", args["ARESULT"]);
            }

            // TempFileStream deletes the gate file when it is closed, so the copy is removed once
            // the using block ends.
            using (var file = new TempFileStream(Path.Combine(_gatePath, SrcPath), FileMode.Open, FileAccess.Read))
            {
                file.CopyTo(destination);
                AppTrace.Verbose("Из хранилища передан файл размером {0} байт.", file.Length);
            }
        }

        /// <summary>
        /// Saves the source to a gate file under a GUID name, then has the procedure copy it into
        /// the storage path already recorded for oldID, so the record for oldID must exist first.
        /// Returns oldID unchanged.
        /// </summary>
        public String WriteFromStream(Stream source, String ext, String oldID)
        {
            // The target path is looked up before the gate file is written, so an unknown oldID is
            // known before any bytes are copied.
            var FullPath =(String) WorkContext.Current.Head.FetchScalar("StorageFileSystemFilename", oldID);
            // This GUID only names the gate file; it is not returned.
            String id = Guid.NewGuid().ToString();

            try
            {
                // FileMode.Create truncates any leftover file with the same name.
                using (var dest = new FileStream(Path.Combine(_gatePath, id), FileMode.Create, FileAccess.Write))
                {
                    source.CopyTo(dest);
                    AppTrace.Verbose("В хранилище записан файл размером {0} байт.", dest.Length);
                }

                var args = new CmdArguments
                               {
                                   { "AFILEFROM", id + "?" }, // Избегаем tail соединения с токеном таким образом.
                                   { "AFILETO", FullPath + "?" },
                                   { "ADIRECTION", COPY_TO_STORAGE },
                                   { "AOWNER", "?" },
                                   { "ARESULT", " ".PadRight(255) }
                               };

                WorkContext.Current.Head.Execute("sp_briraria_copyfile", args);
                if (((string)args["ARESULT"]).TrimEnd('\0') != "0")
                {
                    throw AppTrace.Err("Ошибка при выполнении операции копирования файла в хранилище: {0}", args["ARESULT"]);
                }
            }
            finally
            {
                // Runs whether or not the copy succeeded, so the gate file is removed either way.
                // A failed delete is only logged, so it cannot replace an exception that is
                // already propagating.
                try
                {
                    if (File.Exists(Path.Combine(_gatePath, id)))
                    {
                        File.Delete(Path.Combine(_gatePath, id));
                    }
                }
                catch (Exception x)
                {
                    AppTrace.Err("Ошибка при удалении временных файлов в каталоге-шлюзе: {0}", x.Message);
                }
            }

            return oldID;
        }


        /// <summary>
        /// Resolves the stored path for the id and has the delete procedure remove it; any ARESULT
        /// other than "0" after the NUL trim throws.
        /// </summary>
        public void Delete(string id) 
        {
            var FullPath = (String)WorkContext.Current.Head.FetchScalar("StorageFileSystemFilename", id);

            var args = new CmdArguments
                           {
                               { "AFILEFROM", FullPath + "?" },
                               { "AOWNER", "?" },
                               { "ARESULT", "".PadRight(255) }
                           };

            WorkContext.Current.Head.Execute("sp_briraria_deletefile", args);

            if (((string)args["ARESULT"]).TrimEnd('\0') != "0")
            {
                throw AppTrace.Err("Ошибка при выполнении операции удаления файла в хранилище: {0}", args["ARESULT"]);
            }
        }
        /// <summary>
        /// Copying is done entirely by the StorageFileSystemCopy command.
        /// </summary>
        public void CopyContents(String idSrc, String idDest)
        {
            WorkContext.Current.Head.Execute("StorageFileSystemCopy", idSrc, idDest);
        }

        /// <summary>
        /// Moving is done entirely by the StorageFileSystemMove command.
        /// </summary>
        public void MoveContents(String idSrc, String idDest)
        {
            WorkContext.Current.Head.Execute("StorageFileSystemMove", idSrc, idDest);
        }

        /// <summary>
        /// Same gate copy as ReadToStream, but returns the open TempFileStream. The caller owns it,
        /// and closing it deletes the gate file.
        /// </summary>
        public Stream GetStream(string id)
        {
            var FullPath = (String)WorkContext.Current.Head.FetchScalar("StorageFileSystemFilename", id);

            //Место на сервере БД откуда копируем (под GATE_DIR конфигурации).
            var SrcPath = Guid.NewGuid().ToString();

            //Копируем на локальный диск.	             
            var args = new CmdArguments
            {
                { "AFILEFROM", SrcPath + "?" }, // Избегаем tail соединения с токеном таким образом.
                { "AFILETO", FullPath + "?" },
                { "ADIRECTION", COPY_FROM_STORAGE },
                { "AOWNER", "?" },
                { "ARESULT", "".PadRight(255) }
            };

            WorkContext.Current.Head.Execute("sp_briraria_copyfile", args);

            if (((string)args["ARESULT"]).TrimEnd('\0') != "0")
            {
                throw AppTrace.Err("Ошибка при выполнении операции копирования файла из хранилища: {0}", args["ARESULT"]);
            }

            return new TempFileStream(Path.Combine(_gatePath, SrcPath), FileMode.Open, FileAccess.Read);
        }
    }
    /// <summary>
    /// Хранилище, которое пишет ссылку на найденый по пути файл и отдает поток, если их можно прочитать. 
    /// </summary>
    public class InvertDirectFS : IContentStorage
    {
        /// <summary>
        /// Holds the storage root (Storage) and its status (StorageStatus), which every read and
        /// write checks.
        /// </summary>
        private DirectContentsStorage.StorageCfg Cfg;
        public InvertDirectFS(DirectContentsStorage.StorageCfg cfg)
        {

            Cfg = cfg;

            AppTrace.Verbose("Создан интерфейс хранилища файлов. InvertDirect = " + cfg?.Storage);

        }
        /// <summary>
        /// On non-Windows systems, turns backslashes into forward slashes so Windows-style stored
        /// paths resolve. For example, "2024\a.pdf" becomes "2024/a.pdf".
        /// </summary>
        private String FormatPath(String p)
        {
            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
            {
                return p;
            }

            return p.Replace('\\', '/');
        }
        /// <summary>
        /// Joins the relative path to the storage root and rejects any result that leaves the root
        /// once both are made absolute. With root "/data/vol", the path "../etc/x" resolves to
        /// "/data/etc/x" and throws. The unnormalized joined path is returned.
        /// </summary>
        private String ResolveStoragePath(String path)
        {
            String fullpath = FormatPath(Path.Combine(Cfg.Storage, path));

            // Windows paths are compared without case; other platforms compare exactly.
            var comparison = System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows)
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal;

            // Trailing separators are trimmed so that adding exactly one gives the prefix.
            // "/data/vol/" becomes "/data/vol".
            String root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(FormatPath(Cfg.Storage)));
            String candidate = Path.GetFullPath(fullpath);

            // The root itself is allowed, which is where an empty path resolves. The separator in
            // the prefix stops "/data/vol2" from matching root "/data/vol".
            if (!candidate.Equals(root, comparison)
                && !candidate.StartsWith(root + Path.DirectorySeparatorChar, comparison))
            {
                throw AppTrace.Err("Путь к файлу выходит за пределы тома хранения: {0}", path);
            }

            return fullpath;
        }
        public void ReadToStream(String path, Stream destination)
        {

            // A null Storage or the literal text "NULL" in any case means no volume is configured.
            if (Cfg.Storage == null || Cfg.Storage.ToUpper().Equals("NULL"))
            {
                throw AppTrace.Err("Доступ не настроен, так как не указан том хранения файлов для чтения");
            }

            // Reads are allowed when the status is ACTIVE or READONLY, compared in upper case.
            if (!suportedStatusToRead.Contains(Cfg.StorageStatus.ToUpper()))
            {
                throw AppTrace.Err("Доступ для чтения не настроен, так как статус тома для хранения файлов = " + Cfg.StorageStatus);
            }

            var operDate = DateTime.Now;

            // Drops the first character, so "/a/b.pdf" becomes "a/b.pdf". Path.Combine would
            // otherwise discard the root for a rooted second argument. Null or empty becomes "",
            // which is the root.
            path = (string.IsNullOrEmpty(path)) ? "" : path[1..];

            long sizefile = 0;

            String fullpath = ResolveStoragePath(path);

            AppTrace.Info("Полный путь к файлу {0}", fullpath);

            if (!File.Exists(fullpath))
            {
                throw new Exception("Файл отсутствует в хранилище");
            }

            // FileShare.Read lets other readers open the same file at the same time.
            using (var file = new FileStream(fullpath, FileMode.Open, FileAccess.Read,FileShare.Read))
            {
                file.CopyTo(destination);
                sizefile = file.Length;
            }


            // Elapsed time is rounded to two decimals before it is logged and checked for a
            // warning.
            double seconds = Math.Round((DateTime.Now - operDate).TotalSeconds, 2);
            AppTrace.Info("Чтение файла из хранилища. Секунды = {0}. id: {1} размер {2} байт ", seconds, path, sizefile);

            string key = "DirectFileRead";
            // A UI warning is raised only when NeedWarn accepts this key and duration.
            if (UiTrace.NeedWarn(key, seconds))
            {
                UiTrace.Warn("Чтение файла из хранилища. Секунды = {0}. id: {1} размер {2} байт ", seconds, path, sizefile);
            }
        }

        /// <summary>
        /// Status values that permit reading, compared after ToUpper.
        /// </summary>
        readonly string[] suportedStatusToRead = { "ACTIVE", "READONLY" };

        /// <summary>
        /// Only ACTIVE permits writing.
        /// </summary>
        readonly string[] suportedStatusToWrite = { "ACTIVE" };

        /// <summary>
        /// Writes the source to the relative path under the storage root and returns the given id.
        /// If that file already exists, it is left untouched and id is returned at once, without
        /// logging the time or cloning.
        /// </summary>
        public String WriteFromStream(Stream source, String path, String id)
        {

            if (Cfg.Storage == null || Cfg.Storage.ToUpper().Equals("NULL")) {
                 throw new Exception("Доступ не настроен, так как не указан том хранения файлов для записи");
            }

            // The null-conditional call makes a null status fail the Contains check and throw the
            // configured-access error.
            if (!suportedStatusToWrite.Contains(Cfg.StorageStatus?.ToUpper()))
            {
                throw AppTrace.Err("Доступ для записи не настроен, так как статус тома для хранения файлов = " + Cfg.StorageStatus);
            }

            var operDate = DateTime.Now;

            // Only used as the id in the timing messages.
            string oldFname = (string)WorkContext.Current.Head.FetchScalar("StorageFileSystemFilename", id);

            long sizefile = 0;

            // 4 MiB buffer (4,194,304 bytes) for the output file.
            int iBufferSize = 1024 * 1024 * 4;

            try
            {
                path = (string.IsNullOrEmpty(path)) ? "" : path[1..];

                String fullpath = ResolveStoragePath(path);           //Каталог в который пишем файл

                AppTrace.Info("Полный путь к файлу {0}", fullpath);

                if (File.Exists(fullpath))
                {
                    return id;
                }

                String folder = Path.GetDirectoryName(fullpath);

                if (!Directory.Exists(folder))
                {
                    // CreateDirectory also creates any missing parent folders.
                    Directory.CreateDirectory(folder);
                }

                // WriteThrough sends writes through the OS cache. FileShare.None keeps other
                // handles out until the file is complete.
                using (var destFs = new FileStream(fullpath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None, iBufferSize,
                                        FileOptions.WriteThrough | FileOptions.SequentialScan | FileOptions.Asynchronous))
                {
                    source.CopyTo(destFs);
                    sizefile = destFs.Length;
                    AppTrace.Verbose("В хранилище (без шлюза) передан файл размером {0} байт.", sizefile);
                }

                // The cloner is resolved from the static service provider after the file is
                // closed.
                IFileStoreCloner fileCloner = Abstractions.DI.StaticServiceProvider.ServiceProvider.GetService<IFileStoreCloner>(); 

                // Wait blocks until cloning finishes. A failure arrives as an AggregateException
                // and is logged and rethrown below.
                fileCloner.CloneFileAsync(fullpath, null, "gr12").Wait();

            }
            catch (Exception x)
            {
                AppTrace.Err("Передача файла в хранилище {0}", x);
                // A bare throw keeps the original stack trace.
                throw;
            }

            double seconds = Math.Round((DateTime.Now - operDate).TotalSeconds, 2);
            AppTrace.Info("Запись файла в хранилище. Секунды = {0}. id: {1} размер {2} байт;", seconds, oldFname, sizefile);

            string key = "DirectFileWrite";
            if (UiTrace.NeedWarn(key, seconds))
            {
                UiTrace.Warn("Запись файла в хранилище. Секунды = {0}. id: {1} размер {2} байт;", seconds, oldFname, sizefile);
            }
            
            return id;

        }

        /// <summary>
        /// Applies the same configuration, status and path checks as ReadToStream and returns an
        /// open read-only FileStream that the caller must dispose.
        /// </summary>
        public Stream GetStream(string path)
        {
            if (Cfg.Storage == null || Cfg.Storage.ToUpper().Equals("NULL"))
            {
                throw AppTrace.Err("Доступ не настроен, так как не указана папка хранения файлов для чтения");
            }

            if (!suportedStatusToRead.Contains(Cfg.StorageStatus.ToUpper()))
            {
                throw AppTrace.Err("Доступ для чтения не настроен, так как статус тома для хранения файлов = " + Cfg.StorageStatus);
            }

            path = (string.IsNullOrEmpty(path)) ? "" : path[1..];

            String fullpath = ResolveStoragePath(path);

            if (!File.Exists(fullpath))
            {
                throw new Exception("Файл отсутствует в хранилище");
            }

            return new FileStream(fullpath, FileMode.Open, FileAccess.Read, FileShare.Read);
        }

        /// <summary>
        /// Delete, CopyContents and MoveContents do nothing for this storage.
        /// </summary>
        public void Delete(string id) { }
        public void CopyContents(String idSrc, String idDest) { }

        public void MoveContents(String idSrc, String idDest) { }

    }

    public class InvertFC : IContentStorage
    {
        /// <summary>
        /// Bytes per row that WriteFromStream inserts.
        /// </summary>
        private const int CHUNK_SIZE = 32000; // В мсском блоб колонка был int(32) в postgresql тоже int

        private Stream _destination;
        /// <summary>
        /// Reads rows in query order. Column 0 holds chunk bytes and column 1 a compression flag.
        /// Gzip chunks are expanded before they are written to _destination, others are written as
        /// read.
        /// </summary>
        private void TakeChunks(System.Data.Common.DbDataReader reader, String[] resultNames)
        {
            int chunkCount = 0, comprChunkCount = 0, totalBytesCount = 0;


            var expander = new ArchiveExpand();

            // Holds up to 64,000 bytes of each row; GetBytes always reads from row offset 0.
            byte[] buffer = new byte[CHUNK_SIZE*2];

            
            while (reader.Read())
            {
                // rb is the number of bytes actually copied into buffer.
                var rb = reader.GetBytes(0, 0, buffer, 0, buffer.Length);

                int iscompr = Convert.ToInt32(reader.GetValue(1));

                if (iscompr == (int)StoragedDataCompression.COMPRESS_WITH_GZIP)
                {
                    byte[] destination = expander.Expand(buffer, (int)rb);

                    _destination.Write(destination, 0, destination.Length);
                    comprChunkCount++;
                    totalBytesCount += destination.Length;
                }
                else
                {
                    _destination.Write(buffer, 0, (int)rb);
                    totalBytesCount += (int)rb;
                }
                chunkCount++;
            }

            AppTrace.Verbose("Из БД передан файл размером {0} байт. TotalChunks = {1}, ComprChunks = {2}.",
                    totalBytesCount, chunkCount, comprChunkCount);
        }

        public void ReadToStream(String id, Stream destination)
        {
            _destination = destination;

            try
            {
                // Fill runs the query with the id and passes the open reader to TakeChunks.
                WorkContext.Current.Head.Fill(@"InvertFCRead", TakeChunks, id);
            }
            finally
            {
                // Cleared so the instance does not keep the caller's stream after the read.
                _destination = null;
            }
        }

        /// <summary>
        /// Reads until the buffer is full or the source ends, so only the last piece can be short.
        /// A 70,000-byte source with a 32,000-byte buffer yields 32,000, 32,000, 6,000, then 0.
        /// </summary>
        private static int ReadFullBuffer(Stream source, byte[] buf)
        {
            int readBytes = 0;
            while (readBytes < buf.Length)
            {
                int n = source.Read(buf, readBytes, buf.Length - readBytes);
                if (n == 0) break;
                readBytes += n;
            }

            return readBytes;
        }

        /// <summary>
        /// Inserts uncompressed rows numbered from 1. For 70,000 bytes: rows 1 and 2 hold 32,000
        /// each and row 3 holds 6,000. The shrunk buffer then still satisfies the loop test, so the
        /// next read returns 0 and break ends the loop with 3 chunks logged. An empty source
        /// inserts nothing.
        /// </summary>
        public String WriteFromStream(Stream source, String ext, String id)
        {

            IHead head = WorkContext.Current.Head;
            int totalBytesCount = 0;

            byte[] buffer = new byte[CHUNK_SIZE];
            int chunkNum = 1;

            int length;
            do
            {
                length = ReadFullBuffer(source, buffer);

                if (length == 0) break;

                if (length < buffer.Length)
                {
                    // Shrinking makes the last row hold only the bytes read, not stale data from
                    // the previous piece.
                    Array.Resize(ref buffer, length);
                }

                head.Execute(@"InvertFCInsert", id, chunkNum, (int)StoragedDataCompression.NO_COMPRESSION, buffer);
                totalBytesCount += length;
                chunkNum++;

            } while (length >= buffer.Length);

            AppTrace.Verbose("В БД записан файл размером {0} байт. TotalChunks = {1}.", totalBytesCount, chunkNum - 1);

            return id;
        }




        public void Delete(string id) { }
        public void CopyContents(String idSrc, String idDest) { }

        public void MoveContents(String idSrc, String idDest) { }

        /// <summary>
        /// Wraps the StorageFileContentsRead stream in CompressedDbDataStream; the cast requires
        /// GetDbDataStream to return a DbDataStream.
        /// </summary>
        public Stream GetStream(string id)
        {
            string[] resultNames;
            var dataStream = WorkContext.Current.Head.GetDbDataStream(@"StorageFileContentsRead", new PositionedArguments(id), out resultNames);
            return new CompressedDbDataStream((DbDataStream)dataStream);
        }
    }

    /// <summary>
    /// Хранилище, использующее таблицу FileContents2 и интерфейс IDataStorage. 
    /// </summary>
    public class MssFileContents2Storage: IContentStorage
    {
        private Stream _destination;
        /// <summary>
        /// Requires a first row and reads column 0 in pool-buffer pieces at a growing offset until
        /// GetBytes returns 0. A second row throws only after the data has already been written to
        /// _destination.
        /// </summary>
        private void TakeStream(System.Data.Common.DbDataReader reader, String[] resultNames)
        {
            if (!reader.Read())
            {
                throw AppTrace.Err("Отсутствует запись с данными для файла.");
            }

            // The pooled buffer is returned when the using block disposes it.
            using (var buffer = ContentStorageBufferPool.Get())
            {
                var bytes = buffer.Bytes;

                int offset = 0;

                for (; ; )
                {
                    int length = (int)reader.GetBytes(0, offset, bytes, 0, bytes.Length);

                    if (length == 0)
                    {
                        break;
                    }

                    _destination.Write(bytes, 0, length);
                    offset += length;                    
                }

                AppTrace.Verbose("Из БД передан файл размером {0} байт.", offset);

                if (reader.Read())
                { // sanity check, у нас должна получиться одна запись
                    throw AppTrace.Err("Найдено больше одной записи с данными файла.");
                }
            }
        }

        public void ReadToStream(String id, Stream destination)
        {
            _destination = destination;

            try
            {
                WorkContext.Current.Head.Fill(@"StorageFileContents2Read", TakeStream, id);
            }
            finally
            {
                _destination = null;
            }
        }

        private static int ReadFullBuffer(Stream source, byte[] buf)
        {
            int readBytes = 0;
            while (readBytes < buf.Length)
            {
                int n = source.Read(buf, readBytes, buf.Length - readBytes);
                if (n == 0) break;
                readBytes += n;
            }

            return readBytes;
        }

        /// <summary>
        /// Prepares the record for oldID and ext, fetches its write pointer, then appends each
        /// piece through StorageFileContents2Write with that pointer. Loop termination works as in
        /// InvertFC.WriteFromStream.
        /// </summary>
        public String WriteFromStream(Stream source, String ext, String oldID)
        {
            IHead head = WorkContext.Current.Head;

            head.Execute(@"StorageFileContents2Prepare", oldID, ext);

            byte[] ptr = (byte[])head.FetchScalar(@"StorageFileContents2GetTextptr", oldID);

            // Обычно подкачка страниц PAGE_SIZE=(1024*8) байт, лучше если буфер им будет кратен.
            using (var buffer = ContentStorageBufferPool.Get())
            {
                var bytes = buffer.Bytes;

                int totalLength = 0, length = 0;

                do
                {
                    length = ReadFullBuffer(source, bytes);

                    if (length == 0) break;

                    if (length < bytes.Length)
                    {
                        // Resize gives only the local a new, shorter array; the pooled buffer
                        // keeps its full size.
                        Array.Resize(ref bytes, length);
                    }

                    head.Execute(@"StorageFileContents2Write", ptr, bytes);
                    totalLength += length;

                } while (length >= bytes.Length);

                AppTrace.Verbose("В БД записан файл размером {0} байт.", totalLength);

                return oldID;
            }
        }

        /// <summary>
        /// Deletion, copy and move are each a single named command.
        /// </summary>
        public void Delete(string id)
        {
            WorkContext.Current.Head.Execute(@"StorageFileContents2Delete", id);
        }

        public void CopyContents(String idSrc, String idDest)
        {
            WorkContext.Current.Head.Execute(@"StorageFileContents2Copy", idSrc, idDest);
        }

        public void MoveContents(String idSrc, String idDest)
        {
            WorkContext.Current.Head.Execute(@"StorageFileContents2Move", idSrc, idDest);
        }

        /// <summary>
        /// Returns the query's data stream directly; the caller disposes it.
        /// </summary>
        public Stream GetStream(String id)
        {
            string[] resultNames;
            return WorkContext.Current.Head.GetDbDataStream(@"StorageFileContents2Read", new PositionedArguments(id), out resultNames);
        }
    }


    public class MssInvertFC2 : IContentStorage
    {
        private Stream _destination;
        /// <summary>
        /// Same single-row read as MssFileContents2Storage.TakeStream.
        /// </summary>
        private void TakeStream(System.Data.Common.DbDataReader reader, String[] resultNames)
        {
            if (!reader.Read())
            {
                throw AppTrace.Err("Отсутствует запись с данными для файла.");
            }

            using (var buffer = ContentStorageBufferPool.Get())
            {
                var bytes = buffer.Bytes;

                int offset = 0;

                for (; ; )
                {
                    int length = (int)reader.GetBytes(0, offset, bytes, 0, bytes.Length);

                    if (length == 0)
                    {
                        break;
                    }

                    _destination.Write(bytes, 0, length);
                    offset += length;
                }

                AppTrace.Verbose("Из БД передан файл размером {0} байт.", offset);

                if (reader.Read())
                { // sanity check, у нас должна получиться одна запись
                    throw AppTrace.Err("Найдено больше одной записи с данными файла.");
                }
            }
        }

        public void ReadToStream(String id, Stream destination)
        {

            _destination = destination;

            try
            {
                WorkContext.Current.Head.Fill(@"InvertFC2Read", TakeStream, id);
            }
            finally
            {
                _destination = null;
            }
        }

        private static int ReadFullBuffer(Stream source, byte[] buf)
        {
            int readBytes = 0;
            while (readBytes < buf.Length)
            {
                int n = source.Read(buf, readBytes, buf.Length - readBytes);
                if (n == 0) break;
                readBytes += n;
            }

            return readBytes;
        }

        public String WriteFromStream(Stream source, String ext, String id)
        {
            IHead head = WorkContext.Current.Head;

            // The id is converted with Convert.ToInt64, so a non-numeric id throws before anything
            // is written.
            head.Execute(@"InvertFC2Prepare", new CmdArguments {
               {"id", Convert.ToInt64(id)}, 
               {"ext", ext}
            });


            // Uses the same pointer query and write command as MssFileContents2Storage.
            byte[] ptr = (byte[])head.FetchScalar(@"StorageFileContents2GetTextptr", id);

            // Обычно подкачка страниц PAGE_SIZE=(1024*8) байт, лучше если буфер им будет кратен.
            using (var buffer = ContentStorageBufferPool.Get())
            {
                var bytes = buffer.Bytes;

                int totalLength = 0, length = 0;

                do
                {
                    length = ReadFullBuffer(source, bytes);

                    if (length == 0) break;

                    if (length < bytes.Length)
                    {
                        Array.Resize(ref bytes, length);
                    }

                    head.Execute(@"StorageFileContents2Write", ptr, bytes);
                    totalLength += length;

                } while (length >= bytes.Length);

                AppTrace.Verbose("В БД записан файл размером {0} байт.", totalLength);

                return id;
            }
        }

        public Stream GetStream(String id)
        {
            string[] resultNames;
            // Uses the same InvertFC2Read query as ReadToStream.
            return WorkContext.Current.Head.GetDbDataStream(@"InvertFC2Read", new PositionedArguments(id), out resultNames);
        }

        /// <summary>
        /// CopyContents, Delete and MoveContents do nothing for this storage.
        /// </summary>
        public void CopyContents(String idSrc, String idDest) { }
        public void Delete(string id) { }
        public void MoveContents(String idSrc, String idDest) { }
    }


    public class OraInvertFC2 : IContentStorage
    {
        /// <summary>
        /// Blob handle set by TakeOracleLob and used by the caller while the reader from Fill is
        /// still open.
        /// </summary>
        private Oracle.ManagedDataAccess.Types.OracleBlob _odpLob;
        private Stream _destination;
        /// <summary>
        /// Requires exactly one row. Column 0's blob is taken only when the reader is an
        /// OracleDataReader, and a second row clears the handle and throws.
        /// </summary>
        private void TakeOracleLob(System.Data.Common.DbDataReader reader, String[] resultNames)
        {
            if (!reader.Read())
            {
                throw AppTrace.Err("Отсутствует запись с данными для файла.");
            }

            if (reader is Oracle.ManagedDataAccess.Client.OracleDataReader)
            {
                _odpLob = ((Oracle.ManagedDataAccess.Client.OracleDataReader)reader).GetOracleBlob(0);
            }

            if (reader.Read())
            { // sanity check, у нас должна получиться одна запись
                _odpLob = null;
                throw AppTrace.Err("Найдено больше одной записи с данными файла.");
            }

        }



        public void ReadToStream(String id, Stream destination)
        {
            this._destination = destination;

            IHead head = WorkContext.Current.Head;

            // The blob is read inside the Fill callback while the reader is open. It is copied in
            // pool-buffer pieces until Read returns 0, and the handle is cleared in finally.
            head.Fill(@"InvertFC2GetHandleRead", (reader, res) =>
            {
                TakeOracleLob(reader, res);

                try
                {
                    int offset = 0;
                    using (var buffer = ContentStorageBufferPool.Get())
                    {
                        var bytes = buffer.Bytes;

                        for (; ; )
                        {                                                   
                            int length = _odpLob.Read(bytes, 0, bytes.Length);

                            if (length == 0)
                            {
                                break;
                            }

                            destination.Write(bytes, 0, length);
                            offset += length;
                        }

                        AppTrace.Verbose("Из БД передан файл размером {0} байт.", offset);
                    }
                }
                finally
                {
                    _odpLob = null;
                }
            }, id, string.Empty);
        }

        public String WriteFromStream(Stream source, String ext, String id)
        {
            IHead head = WorkContext.Current.Head;
                        
            head.Execute(@"InvertFC2Prepare", id, ext);
            // Passes "for update" as the second query argument, where the read path passes an
            // empty string, and stores the handle in _odpLob.
            head.Fill(@"InvertFC2GetHandle", TakeOracleLob, id, "for update");

            int offset = 0;
            
            try
            {
                // The writes are bracketed in a chunk-write session, which finally ends if it is
                // still open.
                _odpLob.BeginChunkWrite();

                using (var buffer = ContentStorageBufferPool.Get())
                {
                    var bytes = buffer.Bytes;

                    for (; ; )
                    {
                        // A short read is fine here because each piece is written with its own
                        // length.
                        int length = source.Read(bytes, 0, bytes.Length);

                        if (length == 0)
                        {
                            break;
                        }

                        _odpLob.Write(bytes, 0, length);
                        offset += length;
                    }

                    AppTrace.Verbose("В БД записан файл размером {0} байт.", offset);
                }

            }
            finally
            {
                if (_odpLob != null)
                {
                    if  (_odpLob.IsInChunkWriteMode)
                        _odpLob.EndChunkWrite();

                    _odpLob = null;
                }

            }

            return id;
            
        }

        public Stream GetStream(String id)
        {
            string[] resultNames;
            // Runs the handle query with an empty second argument and wraps the result in
            // OraDbDataStream.
            DbDataStream dataStream = (DbDataStream)WorkContext.Current.Head.GetDbDataStream(@"InvertFC2GetHandle", new PositionedArguments(id,string.Empty), out resultNames);
            return new OraDbDataStream(dataStream);
        }

        public void Delete(string id) { }
        public void CopyContents(String idSrc, String idDest) { }

        public void MoveContents(String idSrc, String idDest) { }
    }
}
