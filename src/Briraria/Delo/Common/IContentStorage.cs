namespace Briraria.Delo.Common
{
    using System;
    using System.IO;

    /// <summary>
    /// НЕ ИСПОЛЬЗОВАТЬ. ДЛЯ МИГРАЦИИ.
    /// </summary>
    public interface IContentStorage
    {
        void ReadToStream(string id, Stream destination);

        /// <summary>
        /// Returns the identifier under which the content was stored; oldID is passed so an
        /// implementation can reuse or replace the earlier entry.
        /// </summary>
        string WriteFromStream(Stream source, string ext, string oldID);

        // Вообще-то видимо не надо
        void Delete(string id);

        /// <summary>
        /// Source identifier comes first, destination second.
        /// </summary>
        void CopyContents(string idSrc, string idDest);

        void MoveContents(string idSrc, string idDest);

        Stream GetStream(String id);
    }
}
