/*
 * Writes a deterministic 200,000-byte payload through three content storages and checks that every
 * read path returns the same bytes. Each storage is read both by pushing into a MemoryStream with
 * ReadToStream (Read) and by pulling from GetStream (ReadStream). The PostgreSQL-backed storages
 * run inside a TestHost.Session. The filesystem storage first needs its gate and store folders
 * written into storage_filesystem_cfg and opened to the database server's OS user. Each test gets
 * its own temp root, and Dispose removes it together with any copies cloned for it under the
 * shared clone root.
 */
using Briraria.Delo.Common;
using Briraria.Delo.ContentStorage;
using Xunit;

namespace Briraria.Delo.Tests;

/// <summary>
/// Content storages on PostgreSQL (FileSystemContentsStorage, InvertFC) and on files (InvertDirectFS),
/// in a temp folder removed afterwards.
/// </summary>
public class ContentStorageTests : IDisposable
{
    // Larger than one InvertFC chunk (32000), one pool buffer (64 KB) and one CopyTo buffer (80 KB).
    static readonly byte[] Data = RandomBytes(200_000);

    // The clone root that TestHost gives the FileStoreCloner.
    static readonly string CloneRoot = Path.Combine(Path.GetTempPath(), "briraria-clones");

    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets a fresh folder, which Dispose
    /// deletes afterwards.
    /// </summary>
    readonly string _root = Directory.CreateTempSubdirectory("briraria-cs-").FullName;

    static byte[] RandomBytes(int count)
    {
        var bytes = new byte[count];
        // The fixed seed 7 makes the payload identical on every run, so a failed comparison
        // reproduces exactly.
        new Random(7).NextBytes(bytes);
        return bytes;
    }

    /// <summary>
    /// Paired with ReadStream so that each test checks both the push read path and the pull read
    /// path against the same expected bytes.
    /// </summary>
    static byte[] Read(IContentStorage storage, string id)
    {
        var ms = new MemoryStream();
        storage.ReadToStream(id, ms);
        return ms.ToArray();
    }

    static byte[] ReadStream(IContentStorage storage, string id)
    {
        // The using disposes the storage's stream once CopyTo has drained it.
        using var stream = storage.GetStream(id);
        var ms = new MemoryStream();
        stream.CopyTo(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// A folder under the temp root that the PostgreSQL server (OS user postgres) can write into too.
    /// </summary>
    string SharedDir(string name)
    {
        var dir = Directory.CreateDirectory(Path.Combine(_root, name)).FullName;
        var all = (UnixFileMode)0x1FF; // rwxrwxrwx
        // The root is opened too, because the server must traverse it to reach the subfolder.
        // SetUnixFileMode is not supported on Windows, so this test needs a Unix host.
        File.SetUnixFileMode(_root, all);
        File.SetUnixFileMode(dir, all);
        return dir;
    }

    [Fact]
    public void FileSystemStorage_WritesReadsCopiesMovesAndDeletesThroughTheDatabaseHost()
    {
        var gate = SharedDir("gate");
        var store = SharedDir("store");
        // Clearing first leaves exactly one configuration row, and that row points at this test's
        // folders.
        TestHost.Sql("delete from storage_filesystem_cfg");
        TestHost.Sql("insert into storage_filesystem_cfg (gate_dir, storage_dir) values ($1, $2)", gate, store);
        var storage = new FileSystemContentsStorage(gate);
        using (TestHost.Session())
        {
            // WriteFromStream returns the id it was given, and the stored file sits directly under
            // the store folder with that id as its name.
            Assert.Equal("f1", storage.WriteFromStream(new MemoryStream(Data), ".bin", "f1"));
            Assert.Equal(Data, File.ReadAllBytes(Path.Combine(store, "f1")));
            Assert.Equal(Data, Read(storage, "f1"));

            storage.CopyContents("f1", "f2");
            Assert.Equal(Data, ReadStream(storage, "f2"));

            storage.MoveContents("f2", "f3");
            Assert.False(File.Exists(Path.Combine(store, "f2")));
            Assert.Equal(Data, Read(storage, "f3"));

            storage.Delete("f3");
            Assert.False(File.Exists(Path.Combine(store, "f3")));
            // The gate copies are gone once read.
            Assert.Empty(Directory.GetFiles(gate));

            // Once the file is deleted, both reading and deleting the same id throw, each with its
            // own message prefix.
            var ex = Assert.ThrowsAny<Exception>(() => Read(storage, "f3"));
            Assert.StartsWith("Ошибка при выполнении операции копирования файла из хранилища", ex.Message);
            ex = Assert.ThrowsAny<Exception>(() => storage.Delete("f3"));
            Assert.StartsWith("Ошибка при выполнении операции удаления файла в хранилище", ex.Message);
        }
    }

    [Fact]
    public void InvertFC_StoresChunkRowsAndReadsThemBack()
    {
        var id = Guid.NewGuid().ToString("N");
        var storage = new InvertFC();
        using (TestHost.Session())
        {
            // The payload spans several 32000-byte chunks, so both reads have to join the chunk
            // rows back in order.
            Assert.Equal(id, storage.WriteFromStream(new MemoryStream(Data), ".bin", id));
            Assert.Equal(Data, Read(storage, id));
            Assert.Equal(Data, ReadStream(storage, id));
        }
    }

    [Fact]
    public void InvertFC_ExpandsChunksFlaggedCompressed()
    {
        // LZW codes, 16-bit little-endian: 'A', 'B', 257 (the first new code, "AB"), end of stream (256).
        var packed = new byte[] { 65, 0, 66, 0, 1, 1, 0, 1 };
        var id = Guid.NewGuid().ToString("N");
        var storage = new InvertFC();
        using (TestHost.Session())
        {
            // The rows go in straight through the InvertFCInsert command as chunk 1 (flagged
            // compressed) and chunk 2 (plain). The read must expand only the first chunk and then
            // append the raw "C".
            TestHost.Head.Execute("InvertFCInsert", id, 1, (int)StoragedDataCompression.COMPRESS_WITH_GZIP, packed);
            TestHost.Head.Execute("InvertFCInsert", id, 2, (int)StoragedDataCompression.NO_COMPRESSION, "C"u8.ToArray());
            Assert.Equal("ABABC"u8.ToArray(), Read(storage, id));
            Assert.Equal("ABABC"u8.ToArray(), ReadStream(storage, id));
        }
    }

    [Fact]
    public void DirectFS_WritesUnderTheVolumeAndClones_ReadonlyVolumeOnlyReads()
    {
        var vol = Path.Combine(_root, "vol");
        // Both storages share one volume folder and differ only in StorageStatus.
        var active = new InvertDirectFS(new DirectContentsStorage.StorageCfg { Storage = vol, StorageStatus = "ACTIVE" });
        var readOnly = new InvertDirectFS(new DirectContentsStorage.StorageCfg { Storage = vol, StorageStatus = "READONLY" });
        using (TestHost.Session())
        {
            // The name is resolved under the volume, so "/a/b.bin" lands at vol/a/b.bin, missing
            // folders included; the returned id is the one passed in.
            Assert.Equal("7", active.WriteFromStream(new MemoryStream(Data), "/a/b.bin", "7"));
            var written = Path.Combine(vol, "a", "b.bin");
            Assert.Equal(Data, File.ReadAllBytes(written));
            // The write is also mirrored under CloneRoot/gr12 at the absolute path with its
            // leading slash removed, e.g. /tmp/briraria-cs-x/vol/a/b.bin becomes
            // CloneRoot/gr12/tmp/briraria-cs-x/vol/a/b.bin.
            Assert.Equal(Data, File.ReadAllBytes(Path.Combine(CloneRoot, "gr12", written.TrimStart('/'))));
            Assert.Equal(Data, Read(readOnly, "/a/b.bin"));
            Assert.Equal(Data, ReadStream(readOnly, "/a/b.bin"));

            // The READONLY storage refuses the write before creating any file, as the next
            // assertion checks.
            var ex = Assert.ThrowsAny<Exception>(() => readOnly.WriteFromStream(new MemoryStream(Data), "/a/c.bin", "8"));
            Assert.Equal("Доступ для записи не настроен, так как статус тома для хранения файлов = READONLY", ex.Message);
            Assert.False(File.Exists(Path.Combine(vol, "a", "c.bin")));

            ex = Assert.ThrowsAny<Exception>(() => Read(active, "/a/none.bin"));
            Assert.Equal("Файл отсутствует в хранилище", ex.Message);
        }
    }

    public void Dispose()
    {
        Directory.Delete(_root, true);
        // Mirrors the path scheme used for clones, so this folder exists only if a test wrote to
        // an ACTIVE volume under this root.
        var clones = Path.Combine(CloneRoot, "gr12", _root.TrimStart('/'));
        if (Directory.Exists(clones))
            Directory.Delete(clones, true);
    }
}
