/*
 * Saves a library configuration with one network source, favourites and recent files, loads it
 * back and checks each field, then checks that a clone can be changed without touching the loaded
 * config. The settings file is one per process, so its bytes are kept before the test and written
 * back, or the file deleted, afterwards.
 */
using System.IO;
using Brasanix.Module.Library.Engine;

namespace Brasanix.Tests.Library;

/// <summary>Файл настроек один на процесс — коллекция "global".</summary>
[Collection("global")]
public class LibraryConfigTests
{
    [Fact]
    public void Saved_config_loads_back_with_its_sources_and_lists()
    {
        // Null means no file existed, and the finally block then deletes the one the test created.
        var saved = File.Exists(LibraryConfig.FilePath) ? File.ReadAllBytes(LibraryConfig.FilePath) : null;
        try
        {
            var config = new LibraryConfig { ActiveKey = @"\\srv\lib", Active = 1, Tiles = true, Sort = "size", IndexWhen = "manual" };
            config.Sources.Add(new LibrarySource { Name = "Сеть", Path = @"\\srv\lib", Kind = SourceKind.Network, Recursive = false, ReadOnly = true, Extensions = { ".rte" } });
            config.FavoriteFolders.Add("Двери/Внутренние");
            config.Favorites.Add("Дверь");
            // Remember puts the latest path first and compares without regard to case, so the
            // third call moves a.rfa to the top under its new spelling instead of adding a third
            // entry.
            config.Remember("/lib/a.rfa");
            config.Remember("/lib/b.rfa");
            config.Remember("/LIB/A.rfa");            // повтор поднимается наверх, без дубля
            config.Save();

            // Once saved, the config no longer reports a first run.
            Assert.False(LibraryConfig.FirstRun);
            var loaded = LibraryConfig.Load();

            var source = Assert.Single(loaded.Sources);
            Assert.Equal(("Сеть", @"\\srv\lib", SourceKind.Network, false, true), (source.Name, source.Path, source.Kind, source.Recursive, source.ReadOnly));
            // .rfa is present though only .rte was added, so a new source already lists .rfa and
            // the load keeps both in order.
            Assert.Equal(new[] { ".rfa", ".rte" }, source.Extensions);
            Assert.Equal((@"\\srv\lib", 1, true, "size", "manual"), (loaded.ActiveKey, loaded.Active, loaded.Tiles, loaded.Sort, loaded.IndexWhen));
            Assert.Equal(new[] { "Двери/Внутренние" }, loaded.FavoriteFolders);
            Assert.Equal(new[] { "Дверь" }, loaded.Favorites);
            Assert.Equal(new[] { "/LIB/A.rfa", "/lib/b.rfa" }, loaded.Recent);

            // Окно настроек правит копию: «Отмена» оставляет живые настройки как были.
            var copy = loaded.Clone();
            // Renaming the copy's source and clearing its lists must leave the loaded source and
            // lists unchanged, so both are copied.
            copy.Sources[0].Name = "Другое";
            copy.Sources.Clear();
            copy.Favorites.Clear();
            Assert.Equal("Сеть", Assert.Single(loaded.Sources).Name);
            Assert.Single(loaded.Favorites);
        }
        finally
        {
            if (saved != null) File.WriteAllBytes(LibraryConfig.FilePath, saved);
            else File.Delete(LibraryConfig.FilePath);
        }
    }
}
