using System.IO;
using System.Text;
using System.Text.Json;
using Brasanix.Core;

namespace Brasanix.Module.Library.Engine;

/// <summary>
/// Настройки панели библиотеки: источники, индекс, загрузка, вид, избранное и недавние.
/// Лежат в library.json в папке настроек Brasanix.
/// </summary>
public sealed class LibraryConfig
{
    /// <summary>Сколько путей помнят «Недавние».</summary>
    const int RecentLimit = 50;

    // Состояние LibrarySource — в полях; вычисляемые свойства (Key, Available...) не пишутся:
    // Available к тому же ходил бы на диск.
    static readonly JsonSerializerOptions Json = new()
    {
        IncludeFields = true,
        IgnoreReadOnlyProperties = true,
        WriteIndented = true,
    };

    public static string FilePath => Path.Combine(BrasanixPaths.Config, "library.json");

    /// <summary>Настройки ещё ни разу не сохранялись.</summary>
    public static bool FirstRun => !File.Exists(FilePath);

    public List<LibrarySource> Sources { get; set; } = new();
    /// <summary>Сдвиг активного источника от первой настоящей папки.</summary>
    public int Active { get; set; }
    /// <summary>Ключ активного источника; "" — не выбран.</summary>
    public string ActiveKey { get; set; } = string.Empty;
    /// <summary>Для какой версии Revit уже предлагалась стандартная библиотека.</summary>
    public string StandardOffered { get; set; } = string.Empty;

    public int Threads { get; set; } = 4;
    /// <summary>"startup", "hourly" или "manual".</summary>
    public string IndexWhen { get; set; } = "startup";
    /// <summary>Показывать папку «Families» рядом с файлом проекта.</summary>
    public bool ProjectFolder { get; set; } = true;
    /// <summary>Избранные папки: относительные пути или "cat:категория".</summary>
    public HashSet<string> FavoriteFolders { get; set; } = new();
    /// <summary>Избранные семейства по имени.</summary>
    public HashSet<string> Favorites { get; set; } = new();
    /// <summary>Пути недавно загруженных файлов, новые первыми.</summary>
    public List<string> Recent { get; set; } = new();

    public bool Tiles { get; set; }
    /// <summary>"types", "path" или "none".</summary>
    public string SubLine { get; set; } = "types";
    public bool Preview { get; set; } = true;
    /// <summary>"name", "date" или "size".</summary>
    public string Sort { get; set; } = "name";
    public bool Overwrite { get; set; } = true;
    public bool OnlyCheckedTypes { get; set; } = true;
    /// <summary>Новые папки — с вложенными.</summary>
    public bool Nested { get; set; } = true;

    public static LibraryConfig Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return new LibraryConfig();
            var config = JsonSerializer.Deserialize<LibraryConfig>(File.ReadAllText(FilePath, Encoding.UTF8), Json);
            return config ?? new LibraryConfig();
        }
        catch (Exception error)
        {
            BrasanixLog.Write("library: настройки не прочитаны, беру по умолчанию: " + error.Message);
            return new LibraryConfig();
        }
    }

    public void Save()
    {
        try
        {
            BrasanixPaths.Ensure(BrasanixPaths.Config);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Json), new UTF8Encoding(false));
        }
        catch (Exception error)
        {
            BrasanixLog.Write("library: настройки не сохранились: " + error.Message);
        }
    }

    /// <summary>Настройки первого запуска: стандартная библиотека Revit и папка «Загрузки», где они есть.</summary>
    public static LibraryConfig CreateDefault(string version)
    {
        var config = new LibraryConfig();
        config.EnsureStandardLibrary(version);

        var downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        if (HasFamilies(downloads))
            config.Sources.Add(new LibrarySource { Name = "Загрузки", Path = downloads, Kind = SourceKind.Local, Recursive = false });
        return config;
    }

    /// <summary>Папка стандартной библиотеки семейств Revit этой версии или null.</summary>
    public static string StandardLibrary(string version)
    {
        if (string.IsNullOrEmpty(version)) return null;
        try
        {
            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Autodesk", "RVT " + version, "Libraries");
            if (!Directory.Exists(root)) return null;
            // Под Libraries — папка языка; русская предпочтительнее.
            var languages = Directory.GetDirectories(root);
            return languages.FirstOrDefault(d => System.IO.Path.GetFileName(d).StartsWith("Russia", StringComparison.OrdinalIgnoreCase))
                   ?? languages.FirstOrDefault()
                   ?? root;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>Добавить стандартную библиотеку этой версии Revit, если её ещё не предлагали.
    /// Убранная пользователем папка не возвращается. True — настройки изменились.</summary>
    public bool EnsureStandardLibrary(string version)
    {
        var standard = StandardLibrary(version);
        if (standard == null || StandardOffered == version) return false;

        StandardOffered = version;
        var key = standard.TrimEnd(System.IO.Path.DirectorySeparatorChar);
        if (!Sources.Any(s => string.Equals(s.Path.TrimEnd(System.IO.Path.DirectorySeparatorChar), key, StringComparison.OrdinalIgnoreCase)))
            Sources.Insert(0, new LibrarySource { Name = "Стандартная библиотека Revit " + version, Path = standard, Kind = SourceKind.Local, ReadOnly = true });
        return true;
    }

    /// <summary>Путь загруженного файла — первым в «Недавние».</summary>
    public void Remember(string path)
    {
        if (string.IsNullOrEmpty(path)) return;
        Recent.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        Recent.Insert(0, path);
        if (Recent.Count > RecentLimit) Recent.RemoveRange(RecentLimit, Recent.Count - RecentLimit);
    }

    /// <summary>Копия для окна настроек: списки свои, источники склонированы.</summary>
    public LibraryConfig Clone()
    {
        var copy = (LibraryConfig)MemberwiseClone();
        copy.Sources = Sources.Select(s => s.Clone()).ToList();
        copy.FavoriteFolders = new HashSet<string>(FavoriteFolders);
        copy.Favorites = new HashSet<string>(Favorites);
        copy.Recent = Recent.ToList();
        return copy;
    }

    static bool HasFamilies(string folder)
    {
        try { return Directory.Exists(folder) && Directory.EnumerateFiles(folder, "*.rfa").Any(); }
        catch (Exception) { return false; }
    }
}
