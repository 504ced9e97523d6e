using System;

namespace Briraria.Delo.ContentStorage
{
    /// <summary>
    /// Настройки хранения файлов прямо на томе файловой системы (InvertDirectFS).
    /// </summary>
    public static class DirectContentsStorage
    {
        public class StorageCfg
        {
            /// <summary>
            /// Root path of the storage volume; null or the text "NULL" means no volume is set.
            /// </summary>
            public String Storage { get; set; }

            /// <summary>
            /// ACTIVE allows reading and writing, READONLY only reading; any other status denies
            /// access.
            /// </summary>
            public String StorageStatus { get; set; }
        }
    }
}
