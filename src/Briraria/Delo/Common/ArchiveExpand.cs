using System;
using System.IO;


namespace Briraria.Delo.Common
{
    /// <summary>
    /// Класс для распаковки данных Lzw
    /// </summary>
    internal class ArchiveExpand
    {
        /// <summary>
        /// Table arrays are larger than MaxCode, so any 16-bit code can be indexed.
        /// </summary>
        private const int TableSize = 69001;
        private ushort[] CodeValue = new ushort[TableSize];
        private ushort[] StrCode = new ushort[TableSize];
        private byte[] Char = new byte[TableSize];
        private byte[] Stack = new byte[TableSize];
        private const ushort MaxCode = 65535;
        private const ushort EndOfStream = 256;
        private const ushort FirstCode = 257;
        
        // Метод для Decompress.
        // Строит строку из кода "Code" и заполняет Stack. Возвращает длину строки.
        private ushort DecodeString(ushort Index, ushort Code)
        {
            // Walks the prefix chain, pushing bytes last first; the caller pops them in reverse.
            while ((Code) > 255)
            {
                Stack[(Index) ++] = Char[Code];
                Code = StrCode[Code];
            } /* while */
            Stack[(Index) ++] = (byte) Code;
            return Index;
        }

        /* DecodeString */
        private ushort GetInt(byte[] compressed, int pos)
        {
            // Codes are 16-bit little-endian pairs. Example: bytes 0x02,0x01 give 2+256*1=258.
            return (ushort) (compressed[pos*2] + 256*compressed[pos*2 + 1]);
        }

        /// <summary>
        /// Распаковка
        /// </summary>
        public byte[] Expand(byte[] compressed, int count)
        {
            byte C;
            ushort NewCode = FirstCode;
            ushort OldCode, InCode;
            int i = 0;

            // count is in bytes; each code takes two of them.
            if (count < 1)
                return new byte[0];

            OldCode = GetInt(compressed, i++);
            if (OldCode == EndOfStream) return new byte[0];
            int StackCount;
            var stream = new MemoryStream();

            /* Перепишем код. */
            C = (byte) OldCode;
            // The first code must be a literal byte below 256.
            stream.WriteByte((byte) OldCode);

            while (i * 2 < count)
            {
                InCode = GetInt(compressed, i++);
                if (InCode == EndOfStream) break;

                // A code not yet in the table is the case where the code is defined by itself: the
                // previous string plus its own first byte.
                if (InCode >= NewCode)
                {
                    Stack[0] = C;
                    StackCount = DecodeString(1, OldCode);
                }
                else
                    StackCount = DecodeString(0, InCode);

                // Сток явно пытается быть абсолютно динамическим,
                // и поэтому в процессе распаковки C указывает неизвестный новый символ
                C = Stack[StackCount - 1];
                while (StackCount > 0)
                {
                    stream.WriteByte(Stack[--StackCount]);
                }
                // Past MaxCode the table stops growing and new codes are not added.
                if (NewCode < MaxCode)
                {
                    StrCode[NewCode] = OldCode;
                    Char[NewCode] = C;
                    NewCode++;
                } /* else - просто потеря данных. Это должно работать, если мы имеем дело не со статическими
              таблицами. В любом случае данные теряются. */

                OldCode = InCode;
            } /* while */
            return stream.ToArray();
        } /* Expand */
    } /* ArchiveExpand */
}
