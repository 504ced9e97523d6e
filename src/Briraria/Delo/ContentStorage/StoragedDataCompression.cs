namespace Briraria.Delo.ContentStorage
{
    /// <summary>
    /// Compression flag stored with each chunk row of InvertFC (column 1).
    /// </summary>
    public enum StoragedDataCompression
    {
        NO_COMPRESSION = 0,
        COMPRESS_WITH_GZIP = 1
    }
}
