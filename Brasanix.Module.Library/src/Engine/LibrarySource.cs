using System.Collections.Generic;
using System.Linq;

namespace Brasanix.Module.Library.Engine;

/// <summary>
/// Источник библиотеки: папка на диске, открытый проект Revit, избранное или недавно открытое.
/// </summary>
public sealed class LibrarySource
{
    public SourceKind Kind;

    public string Name = "Библиотека";
    public string Path = string.Empty;
    /// <summary>
    /// Облачный сервис, в котором лежит папка.
    /// </summary>
    public string Cloud = "Яндекс Диск";
    public bool Recursive = true;
    public bool ReadOnly;
    /// <summary>
    /// Пропускать файлы, которые есть только в облаке и ещё не скачаны.
    /// </summary>
    public bool SkipCloudOnly = true;
    /// <summary>Следить за изменениями в папке.</summary>
    public bool Watch;
    /// <summary>Использовать общий индекс.</summary>
    public bool SharedIndex;
    /// <summary>
    /// Папка проекта; ключ такого источника — "project".
    /// </summary>
    public bool IsProjectFolder;
    /// <summary>
    /// Only ".rfa" by default. The comparison against file names is done by the code that uses this
    /// list.
    /// </summary>
    public List<string> Extensions = new() { ".rfa" };

    public bool IsDocument => Kind == SourceKind.Document;
    /// <summary>
    /// Не папка на диске: документ, избранное или недавно открытое.
    /// </summary>
    public bool IsVirtual => Kind is SourceKind.Document or SourceKind.Favorites or SourceKind.Recent;

    /// <summary>
    /// Ключ источника: для встроенных срезов — фиксированный, для папок — путь.
    /// </summary>
    public string Key => Kind switch
    {
        SourceKind.Document => "doc",
        SourceKind.Favorites => "fav",
        SourceKind.Recent => "recent",
        _ => IsProjectFolder ? "project" : Path.TrimEnd(System.IO.Path.DirectorySeparatorChar),
    };

    /// <summary>
    /// Extensions is copied into a new list, so editing the clone's extensions leaves the original
    /// unchanged.
    /// </summary>
    public LibrarySource Clone() => new()
    {
        Name = Name,
        Path = Path,
        Kind = Kind,
        Cloud = Cloud,
        ReadOnly = ReadOnly,
        Recursive = Recursive,
        Watch = Watch,
        SharedIndex = SharedIndex,
        SkipCloudOnly = SkipCloudOnly,
        Extensions = Extensions.ToList(),
        IsProjectFolder = IsProjectFolder,
    };

    public bool Available
    {
        get
        {
            // An empty path counts as unavailable. Any exception from the file-system check also
            // reports false instead of reaching the caller.
            try { return Path.Length > 0 && System.IO.Directory.Exists(Path); }
            catch (System.Exception) { return false; }
        }
    }
}
