// Stand-in for the maker's platform library Briraria.Platform.Fdulz, which no package registry
// serves; this is not a defect of the project. Only what InvertDirectFS calls is here.
using System.IO;
using System.Threading.Tasks;

namespace Briraria.Platform.Fdulz.Abstractions
{
    /// <summary>
    /// Makes a copy of a file just written to the file store.
    /// </summary>
    public interface IFileStoreCloner
    {
        /// <summary>
        /// Copies the file at path to targetPath; a null targetPath lets the cloner choose the place
        /// for the given group.
        /// </summary>
        Task CloneFileAsync(string path, string targetPath, string group);
    }
}

namespace Briraria.Platform.Fdulz
{
    using Briraria.Platform.Fdulz.Abstractions;

    /// <summary>
    /// Copies files under one clone root: without a target path the copy goes to
    /// cloneRoot/group/ plus the full source path less its root, so "/vol/a/b.pdf" in group "gr12"
    /// becomes "cloneRoot/gr12/vol/a/b.pdf". An existing copy is overwritten.
    /// </summary>
    public class FileStoreCloner : IFileStoreCloner
    {
        private readonly string _cloneRoot;

        public FileStoreCloner(string cloneRoot)
        {
            _cloneRoot = cloneRoot;
        }

        public async Task CloneFileAsync(string path, string targetPath, string group)
        {
            string source = Path.GetFullPath(path);
            string target = targetPath ?? Path.Combine(_cloneRoot, group, source.Substring(Path.GetPathRoot(source).Length));

            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(target)));

            using (var src = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true))
            using (var dest = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true))
            {
                await src.CopyToAsync(dest).ConfigureAwait(false);
            }
        }
    }
}
