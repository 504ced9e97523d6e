using System;
using Briraria.Delo.Common;

namespace Briraria.Delo.ContentStorage
{
	/// <summary>
	/// Stream over the chunk rows of InvertFC: bytes in column 0 and a compression flag in column 1,
	/// one row per chunk; compressed chunks are expanded with ArchiveExpand.
	/// </summary>
	public class CompressedDbDataStream : DbDataStream
	{
		/// <summary>
		/// Twice the InvertFC write chunk, as in InvertFC.TakeChunks.
		/// </summary>
		private const int CHUNK_BUFFER_SIZE = 32000 * 2;

		public CompressedDbDataStream(DbDataStream stream)
			: base(stream)
		{
		}

		private ArchiveExpand _expander = new ArchiveExpand();
		private byte[] _rowBuffer = new byte[CHUNK_BUFFER_SIZE];
		private byte[] _chunk;
		private int _chunkPos, _chunkLen;

		public override int Read(byte[] buffer, int offset, int count)
		{
			while (_chunkPos == _chunkLen)
			{
				if (!hasRow)
				{
					length = position;
					return 0;
				}

				// Reads at most the buffer length from the start of the column, as TakeChunks does.
				int rb = (int)Reader.GetBytes(0, 0, _rowBuffer, 0, _rowBuffer.Length);
				int iscompr = Convert.ToInt32(Reader.GetValue(1));

				if (iscompr == (int)StoragedDataCompression.COMPRESS_WITH_GZIP)
				{
					_chunk = _expander.Expand(_rowBuffer, rb);
					_chunkLen = _chunk.Length;
				}
				else
				{
					_chunk = _rowBuffer;
					_chunkLen = rb;
				}
				_chunkPos = 0;
				hasRow = Reader.Read();
			}

			int c = Math.Min(count, _chunkLen - _chunkPos);
			Buffer.BlockCopy(_chunk, _chunkPos, buffer, offset, c);
			_chunkPos += c;
			position += c;
			return c;
		}
	}
}
