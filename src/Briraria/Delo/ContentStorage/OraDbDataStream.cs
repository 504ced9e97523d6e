/*
 * Streams the bytes of an Oracle BLOB held by a database reader. Both constructors call Init,
 * which takes the BLOB from column 0 of the row the reader is already on and then advances the
 * reader to look for a second row. Read forwards to the BLOB and advances position.
 */
using System.Data.Common;
using Briraria.Delo.Common;
using Oracle.ManagedDataAccess.Client;
using Oracle.ManagedDataAccess.Types;

namespace Briraria.Delo.ContentStorage
{
	public class OraDbDataStream : DbDataStream
	{
		public OraDbDataStream(OracleDataReader dbDataReader, DbConnection dbConnection, bool closeConnectionAfterUsage)
			: base(dbDataReader, dbConnection, closeConnectionAfterUsage)
		{
			Init();
		}

		public OraDbDataStream(DbDataStream stream)
			: base(stream)
		{
			Init();
		}

		private OracleBlob _odpLob;
		private void Init()
		{
			_odpLob = ((OracleDataReader)Reader).GetOracleBlob(0);
			if (Reader.Read())
				AppTrace.Err("Найдено больше одной записи с данными файла.");

		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			int c = _odpLob.Read(buffer, offset, count);

			position += c;
			// A zero-byte read marks the end, so length becomes the number of bytes actually read,
			// for example 4096 after reads of 4096 and then 0.
			if (c == 0)
				length = position; //если закончились данные. значит хвостовое значение длины может быть неточным
			return c;
		}
	}
}
