namespace Brasanix.Module.Library.Engine;

/// <summary>
/// Одна запись библиотеки: файл .rfa на диске или семейство, уже загруженное в проект.
/// Строки по умолчанию пустые, а не null: дерево и поиск работают с ними без проверок.
/// </summary>
public sealed class FamilyEntry
{
    /// <summary>Полный путь к файлу; у семейства документа — "doc:" + имя.</summary>
    public string Path { get; set; } = string.Empty;
    /// <summary>Имя файла без расширения.</summary>
    public string Name { get; set; } = string.Empty;
    /// <summary>Папка относительно корня источника через '/'; "" — корень. У семейства документа — категория.</summary>
    public string Folder { get; set; } = string.Empty;
    public long Size { get; set; }
    public DateTime Modified { get; set; }

    /// <summary>Файл лежит только в облаке и ещё не скачан.</summary>
    public bool CloudOnly { get; set; }
    /// <summary>Метаданные прочитаны (из файла, таблицы типов или кэша).</summary>
    public bool MetaReady { get; set; }
    public string Category { get; set; } = string.Empty;
    /// <summary>Год версии Revit, в которой файл сохранён, например "2024".</summary>
    public string Version { get; set; } = string.Empty;
    public List<string> Types { get; set; } = new();
    /// <summary>Строк в таблице типов рядом с файлом.</summary>
    public int CatalogTypes { get; set; }

    // ---- семейство документа ----
    public bool FromDocument { get; set; }
    public long DocumentId { get; set; }
    public bool Editable { get; set; }
    public int Placed { get; set; }
    public Dictionary<string, int> PlacedByType { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Сколько типоразмеров: прочитанные, а если их нет — строки таблицы типов.</summary>
    public int TypeCount => Types.Count > 0 ? Types.Count : CatalogTypes;

    public double SizeMb => Size / 1048576.0;

    /// <summary>Файл сохранён в более новой версии, чем запущенный Revit; неизвестная версия — не новее.</summary>
    public bool NewerThanRevit(string revitVersion)
        => int.TryParse(Version, out var saved) && int.TryParse(revitVersion, out var running) && saved > running;
}
