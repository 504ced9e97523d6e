/*
 * Stores file contents as Oracle BLOBs through named head commands and copies them to and from
 * streams in buffer-sized chunks. TakeOracleLob is the row callback for head.Fill. It puts the
 * BLOB into the _odpLob field, which ReadToStream and WriteFromStream then use and reset to null
 * in finally. Because that field is shared by the callback and its caller, one instance carries
 * one transfer at a time. Delete, copy and move are single Execute calls, and GetStream hands the
 * BLOB to an OraDbDataStream that reads it on demand.
 */
using System.IO;
using Briraria.Delo.Common;
using Oracle.ManagedDataAccess.Types;
using System.Data.Common;
using Oracle.ManagedDataAccess.Client;
using Npgsql;

namespace Briraria.Delo.ContentStorage
{
    /// <summary>
    /// Файловый контейнер, хранимый в БД Oracle в таблице STORAGE_FILECONTENTS.
    /// Сервиз реализован с целью отхода от устаревшего BFILE
    /// </summary>
    public class OraFileContents2Storage: IContentStorage
    {
        OracleBlob _odpLob;

        /// <summary>
        /// A missing first row throws, and so does a second row. Before that second throw, _odpLob
        /// is cleared so the BLOB from a result with several rows is not kept.
        /// </summary>
        void TakeOracleLob(DbDataReader reader, string[] resultNames)
        {
            if (!reader.Read())
                throw AppTrace.Err("Отсутствует запись с данными для файла.");

            if (reader is OracleDataReader)
                _odpLob = (reader as OracleDataReader).GetOracleBlob(0);
            if (reader.Read())
            {
                _odpLob = null;
                throw AppTrace.Err("Найдено больше одной записи с данными файла.");
            }
        }

        public void ReadToStream(string id, Stream destination)
        {
            _destination = destination;
            IHead head = WorkContext.Current.Head;
            // The copy runs inside the Fill callback, where the reader and its BLOB are still
            // open.
            head.Fill("StorageFileContents2GetHandle", (reader, resultNames) =>
            {
                TakeOracleLob(reader, resultNames);
                try
                {
                    int length = 0;
                    using (var buf = ContentStorageBufferPool.Get())
                    {
                        byte[] buffer = buf.Bytes;
                        while (true)
                        {
                            // A zero-byte read ends the loop, and length sums the bytes written.
                            // With an 8192-byte buffer, reads of 8192, 8192 and 100 give 16484.
                            int c = _odpLob.Read(buffer, 0, buffer.Length);
                            if (c == 0)
                                break;
                            destination.Write(buffer, 0, c);
                            length += c;
                        }

                        AppTrace.Verbose("Из БД передан файл размером {0} байт.", length);
                    }
                }
                finally
                {
                    _odpLob = null;
                }
            }, id, string.Empty);
        }

        private Stream _destination;

        public string WriteFromStream(Stream source, string ext, string oldID)
        {
            IHead head = WorkContext.Current.Head;

            // The row for oldID is prepared with ext first, and its BLOB is then fetched with the
            // "for update" argument. The same oldID is returned as the id.
            head.Execute("StorageFileContents2Prepare", oldID, ext);
            // TakeOracleLob is passed as the callback, so _odpLob is set by the time Fill returns.
            head.Fill("StorageFileContents2GetHandle", TakeOracleLob, oldID, "for update");
            try
            {
                // Chunk write mode is opened before the loop. The finally block closes it only if
                // it is still active, so an exception from source.Read or _odpLob.Write still ends
                // it.
                _odpLob.BeginChunkWrite();
                int length = 0;
                using (var buf = ContentStorageBufferPool.Get())
                {
                    byte[] buffer = buf.Bytes;
                    while (true)
                    {
                        int c = source.Read(buffer, 0, buffer.Length);
                        if (c == 0)
                            break;
                        _odpLob.Write(buffer, 0, c);
                        length += c;
                    }
                    AppTrace.Verbose("В БД записан файл размером {0} байт.", length);
                }
            }
            finally
            {
                if (_odpLob != null && _odpLob.IsInChunkWriteMode)
                    _odpLob.EndChunkWrite();
                _odpLob = null;
            }

            return oldID;
        }

        public void Delete(string id)
        {
            WorkContext.Current.Head.Execute("StorageFileContents2Delete", id);
        }

        public void CopyContents(string idSrc, string idDest)
        {
            WorkContext.Current.Head.Execute("StorageFileContents2Copy", idSrc, idDest);
        }
        public void MoveContents(string idSrc, string idDest)
        {
            WorkContext.Current.Head.Execute("StorageFileContents2Move", idSrc, idDest);
        }

        public Stream GetStream(string id)
        {
            string[] resultNames;
            // Unlike ReadToStream, this does no copying itself. OraDbDataStream takes the BLOB
            // from the reader in its constructor and reads it as the caller reads.
            return new OraDbDataStream((DbDataStream)WorkContext.Current.Head.GetDbDataStream(
                "StorageFileContents2GetHandle",
                new PositionedArguments(id, string.Empty),
                out resultNames));
        }
    }
}
