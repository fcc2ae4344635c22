/*
 * Builds a small library on disk with RfaWriter, scans it with LibraryIndex and checks folders,
 * metadata and the cache. Scan lists files and folders at once and leaves metadata pending;
 * StartMeta reads it in the background and calls back when done. A second index over the same root
 * then takes everything from the cache file. The last test checks that the preview image is cut
 * out of the preview stream.
 */
using System.IO;
using System.Text;
using System.Threading;
using Brasanix.Module.Library.Engine;

namespace Brasanix.Tests.Library;

public class LibraryIndexTests
{
    [Fact]
    public void Scan_reads_metadata_in_background_then_from_cache()
    {
        var root = Path.Combine(Path.GetTempPath(), "brx-library-" + Guid.NewGuid().ToString("N"));
        var source = new LibrarySource { Name = "Тест", Path = root };
        try
        {
            // The door sits two folders deep, so Folders lists both levels with slash separators.
            var door = Path.Combine(root, "Двери", "Внутренние", "Дверь.rfa");
            // This atom has no version, so the door's version must come from the basic info text.
            RfaWriter.Write(door, RfaWriter.Atom("Двери", null, "900x2100", "800x2100"), "\0\u0004Autodesk Revit 2023 (Build: 23.1)");
            // The numbered copy is indexed as a file of its own and must carry the same types.
            File.Copy(door, Path.Combine(root, "Двери", "Внутренние", "Дверь.0001.rfa"));
            var window = Path.Combine(root, "Окно.rfa");
            RfaWriter.Write(window, RfaWriter.Atom("Окна", "2024", "Один"), null);
            // A .txt catalog with the family's name and a BOM; the quoted second key contains a
            // comma, and its two rows replace the atom's single type.
            File.WriteAllText(Path.Combine(root, "Окно.txt"),
                ",Ширина##LENGTH##MILLIMETERS\n600x900,600\n\"1200,5x1500\",1200.5\n", new UTF8Encoding(true));

            var index = new LibraryIndex();
            index.Scan(source);
            Assert.Equal(new[] { "Двери", "Двери/Внутренние" }, index.Folders);
            // Three .rfa files wait for metadata; the .txt is not counted.
            Assert.Equal(3, index.MetaPending);

            using (var done = new ManualResetEventSlim())
            {
                // The callback sets the event, and the 20 s wait fails the test instead of
                // blocking forever if reading never finishes.
                index.StartMeta(2, false, done.Set);
                Assert.True(done.Wait(TimeSpan.FromSeconds(20)));
            }
            Check(index);

            // Новый индекс того же корня берёт всё из кэша сразу после обхода, без чтения файлов.
            var cached = new LibraryIndex();
            cached.Scan(source);
            Assert.Equal(0, cached.MetaPending);
            Assert.True(cached.MetaComplete);
            Check(cached);
        }
        finally
        {
            // Each cleanup is wrapped on its own, so a failure deleting the cache still lets the
            // folder be removed.
            try { File.Delete(LibraryIndex.CacheFileFor(source)); } catch (Exception) { }
            try { Directory.Delete(root, true); } catch (Exception) { }
        }
    }

    static void Check(LibraryIndex index)
    {
        // ToDictionary throws on duplicate names, so two files sharing a name would fail the test
        // here.
        var byName = index.Files.ToDictionary(f => f.Name);
        Assert.Equal(new[] { "Дверь", "Дверь.0001", "Окно" }, byName.Keys.OrderBy(n => n, StringComparer.Ordinal));

        var door = byName["Дверь"];
        Assert.Equal("Двери/Внутренние", door.Folder);
        Assert.Equal("Двери", door.Category);
        Assert.Equal("2023", door.Version);           // PartAtom без версии — из BasicFileInfo
        Assert.Equal(new[] { "900x2100", "800x2100" }, door.Types);
        Assert.Equal(door.Types, byName["Дверь.0001"].Types);

        var window = byName["Окно"];
        Assert.Equal("Окна", window.Category);
        Assert.Equal("2024", window.Version);
        Assert.Equal(2, window.CatalogTypes);         // таблица типов важнее PartAtom
        Assert.Equal(new[] { "600x900", "1200,5x1500" }, window.Types);
    }

    [Fact]
    public void Preview_png_is_cut_out_of_the_preview_stream()
    {
        var path = Path.Combine(Path.GetTempPath(), "brx-preview-" + Guid.NewGuid().ToString("N") + ".rfa");
        byte[] png = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3, (byte)'I', (byte)'E', (byte)'N', (byte)'D', 9, 9, 9, 9 };
        try
        {
            // The array sits between three leading and two trailing bytes; ExtractPng must return
            // exactly the array, and a short unrelated buffer gives null.
            RfaWriter.Write(path, null, null, new byte[] { 7, 7, 7 }.Concat(png).Concat(new byte[] { 5, 5 }).ToArray());
            Assert.Equal(png, RfaFile.ExtractPng(RfaFile.ReadPreview(path)));
            Assert.Null(RfaFile.ExtractPng(new byte[] { 1, 2, 3 }));
        }
        finally { File.Delete(path); }
    }
}
