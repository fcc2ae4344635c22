using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Data;
using Brasanix.Module.Library.Engine;

namespace Brasanix.Module.Library.Ui;

/// <summary>
/// Карточка семейства в сетке: отметка для загрузки, избранное, типоразмеры и превью.
/// </summary>
public sealed class FamilyCard : Row
{
    bool _selected, _current, _atCursor, _favorite, _expanded, _renaming;
    ImageSource? _preview;
    string _newName = string.Empty;
    string _note = string.Empty;
    string _pathLine = string.Empty;
    string _subLine = "types";

    /// <summary>Типоразмеры семейства.</summary>
    public ObservableCollection<TypeChip> Types { get; } = new();

    public FamilyCard(FamilyEntry entry) => Entry = entry;

    public FamilyEntry Entry { get; }
    public string Name => Entry.Name;
    public string Path => Entry.Path;

    /// <summary>
    /// Подсказка карточки: что сделает двойной клик, и путь к файлу, если он есть.
    /// </summary>
    public string Hint => Entry.FromDocument
        ? "Двойной клик — перезагрузить из библиотеки"
        : "Двойной клик — загрузить и разместить в модели" +
          (Entry.Path.Length > 0 ? System.Environment.NewLine + Entry.Path : string.Empty);

    public bool Selected
    {
        get => _selected;
        // Check, CheckHint and HasCount are computed from Selected, so they are raised here too,
        // or the bindings would show stale values.
        set { _selected = value; Changed(nameof(Selected)); Changed(nameof(Check)); Changed(nameof(CheckHint)); Changed(nameof(HasCount)); }
    }

    /// <summary>
    /// Состояние отметки: неопределённое, если отмечены не все типоразмеры.
    /// </summary>
    public bool? Check => Selected ? (PartialTypes ? null : true) : false;
    /// <summary>
    /// The "newer than Revit" text appears only when no partial type selection is shown.
    /// </summary>
    public string CheckHint => !PartialTypes
        ? (Disabled ? "Нельзя выбрать: файл новее Revit" : "Отметить для загрузки")
        : "Отмечено типоразмеров: " + CheckedTypes.Count + " из " + Types.Count;

    public bool IsCurrent { get => _current; set { _current = value; Changed(nameof(IsCurrent)); } }
    public bool AtCursor { get => _atCursor; set { _atCursor = value; Changed(nameof(AtCursor)); } }
    public bool Favorite { get => _favorite; set { _favorite = value; Changed(nameof(Favorite)); Changed(nameof(FavoriteTitle)); } }
    public string FavoriteTitle => Favorite ? "Убрать из избранного" : "В избранное";
    public bool Renaming { get => _renaming; set { _renaming = value; Changed(nameof(Renaming)); } }
    public string NewName { get => _newName; set { _newName = value ?? string.Empty; Changed(nameof(NewName)); } }
    public bool Disabled { get; set; }

    /// <summary>
    /// Что подписано под заголовком: "types", "path" или "none".
    /// </summary>
    public string SubLineMode
    {
        get => _subLine;
        // Null resets the mode to "types". Any value other than "none" or "path" also ends up on
        // the types-and-size line in Sub.
        set { _subLine = value ?? "types"; Changed(nameof(Sub)); Changed(nameof(HasSub)); }
    }

    /// <summary>
    /// Подпись под заголовком в выбранном режиме.
    /// </summary>
    public string Sub
    {
        get
        {
            if (_subLine == "none") return string.Empty;
            // Families from the open document have no file path, so their category is shown
            // instead.
            if (_subLine == "path") return Entry.FromDocument ? Entry.Category : Entry.Path;
            // Cloud-only files have no read metadata, so type count and size would be zero.
            if (Entry.CloudOnly) return "только в облаке · метаданные не читались";
            var p = new System.Collections.Generic.List<string>();
            if (Entry.TypeCount > 0) p.Add(Plural(Entry.TypeCount));
            if (Entry.Size > 0) p.Add(Bytes(Entry.Size));
            return string.Join(" · ", p);
        }
    }

    public bool HasSub => Sub.Length > 0;

    static string Plural(int count)
    {
        // Russian plural ending for the count. A tens digit of 1 (11–19) always takes "ов".
        // Otherwise a last digit of 1 takes no ending and 2–4 take "а". So 1 → "типоразмер", 22 →
        // "типоразмера", 12 and 25 → "типоразмеров".
        int last = count % 10, tens = count % 100 / 10;
        string end = tens == 1 ? "ов" : last == 1 ? string.Empty
            : last >= 2 && last <= 4 ? "а" : "ов";
        return count + " типоразмер" + end;
    }

    static string Bytes(long size)
    {
        // Below 1 MiB the size is whole kilobytes, never less than 1, so 300 bytes shows "1 КБ".
        // From 1 MiB up it is megabytes to one decimal: 1536000 bytes → 1.46 → "1.5 МБ".
        if (size < 1024 * 1024) return Math.Max(1L, size / 1024) + " КБ";
        // The decimal separator follows the current culture, so it may be a comma.
        return (size / 1048576.0).ToString("0.0", System.Globalization.CultureInfo.CurrentCulture) + " МБ";
    }

    /// <summary>Путь отдельной строкой внизу карточки.</summary>
    public string PathLine { get => _pathLine; set { _pathLine = value ?? string.Empty; Changed(nameof(PathLine)); Changed(nameof(HasPathLine)); } }
    public bool HasPathLine => _pathLine.Length > 0;

    /// <summary>Сколько типоразмеров отмечено из всех, например "2 из 14".</summary>
    public string CountLabel => CheckedTypes.Count + " из " + Types.Count;
    /// <summary>Счётчик показывается, когда карточка отмечена и в ней отмечены типоразмеры.</summary>
    public bool HasCount => Types.Count > 0 && CheckedTypes.Count > 0 && Selected;
    /// <summary>
    /// Строка в разделе типоразмеров: при частичном выборе — сколько отмечено,
    /// иначе общее число типоразмеров.
    /// </summary>
    public string TypesLabel => CheckedTypes.Count > 0 && CheckedTypes.Count != Types.Count
        ? "Типоразмеры " + CheckedTypes.Count + " из " + Types.Count
        : Plural(Math.Max(Types.Count, Entry.TypeCount));
    public bool HasTypes => Types.Count > 0;

    /// <summary>Текст кнопки: «Снять все», когда отмечены все типоразмеры, иначе «Отметить все».</summary>
    public string AllLabel => Types.Count > 0 && CheckedTypes.Count == Types.Count
        ? "Снять все" : "Отметить все";
    /// <summary>Сколько типоразмеров уйдёт в проект.</summary>
    public string WillLabel
    {
        get
        {
            int c = CheckedTypes.Count;
            // When no type is checked, the whole family goes in, so the label says all.
            return c > 0 && c != Types.Count ? "уйдёт " + c : "уйдут все";
        }
    }
    public string TypesTitle => Expanded ? "Скрыть типоразмеры" : "Выбрать типоразмеры";

    /// <summary>
    /// Раздел типоразмеров развёрнут.
    /// </summary>
    public bool Expanded
    {
        get => _expanded;
        set { _expanded = value; Changed(nameof(Expanded)); Changed(nameof(TypesChevron)); Changed(nameof(TypesTitle)); }
    }
    public string TypesChevron => Expanded ? "chevron-up" : "chevron-down";
    public string Note { get => _note; set { _note = value ?? string.Empty; Changed(nameof(Note)); Changed(nameof(HasNote)); } }
    public bool HasNote => _note.Length > 0;

    /// <summary>
    /// Превью семейства.
    /// </summary>
    public ImageSource? Preview
    {
        get => _preview;
        set
        {
            _preview = value;
            Changed(nameof(Preview)); Changed(nameof(HasPreview)); Changed(nameof(NoPreview));
        }
    }
    public bool HasPreview => _preview != null;
    public bool NoPreview => _preview == null;

    /// <summary>
    /// Номер фигуры-заглушки из трёх, производный от имени семейства.
    /// </summary>
    public int ShapeKind => Math.Abs(Name.Sum(c => c)) % 3;

    /// <summary>Имена отмеченных типоразмеров — те, что уйдут в проект, а не всё семейство.</summary>
    public System.Collections.Generic.List<string> CheckedTypes =>
        Types.Where(t => t.On).Select(t => t.Name).ToList();

    /// <summary>Не все типоразмеры отмечены — на карточке остаётся значок неполного набора.</summary>
    public bool PartialTypes => Types.Count > 0 && CheckedTypes.Count != Types.Count;

    /// <summary>
    /// Полоса пилюль: типоразмеры и в конце пилюля для всех типоразмеров.
    /// </summary>
    public ObservableCollection<object> Strip { get; } = new();

    /// <summary>Наполняет полосу именами типоразмеров; без них пилюли снимаются целиком.</summary>
    public void FillTypes(System.Collections.Generic.IEnumerable<string> names)
    {
        Types.Clear();
        // Empty names are dropped, so they never become chips.
        foreach (var n in names.Where(n => !string.IsNullOrEmpty(n))) Types.Add(new TypeChip(n, this));
        Strip.Clear();
        foreach (var t in Types) Strip.Add(t);
        // The all-types pill is added only when at least one type exists. With no types the strip
        // stays empty.
        if (Types.Count > 0) Strip.Add(new AllTypesChip(this));
        // The labels are computed from Types, which was just replaced, so every binding must be
        // re-raised.
        Refresh();
    }

    /// <summary>Перечитывает производные свойства — после изменения набора пилюль.</summary>
    public void Refresh()
    {
        Changed(nameof(Sub)); Changed(nameof(HasSub));
        Changed(nameof(Check)); Changed(nameof(CheckHint));
        Changed(nameof(CountLabel)); Changed(nameof(HasCount));
        Changed(nameof(TypesLabel)); Changed(nameof(HasTypes));
        Changed(nameof(AllLabel)); Changed(nameof(WillLabel));
    }
}

/// <summary>Одна секция: иконка и имя.</summary>
public sealed class SectionChip : Row
{
    bool _active;
    public int Index { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Icon { get; set; } = "folder";
    public bool Active { get => _active; set { _active = value; Changed(nameof(Active)); } }
}

/// <summary>Строка источника библиотеки с его состоянием.</summary>
public sealed class PathRow : Row
{
    public PathRow(Engine.LibrarySource source) => Source = source;
    public Engine.LibrarySource Source { get; }
    public string Path => Source.Path;
    public string Name => Source.Name;
    bool _on = true;
    public bool On { get => _on; set { _on = value; Changed(nameof(On)); } }
    string _state = string.Empty;
    public string State { get => _state; set { _state = value ?? string.Empty; Changed(nameof(State)); } }
    bool _bad;
    public bool Bad { get => _bad; set { _bad = value; Changed(nameof(Bad)); } }
}

/// <summary>
/// Фигура-заглушка по номеру: одна из трёх фиксированных геометрий,
/// каждая разбирается один раз и кэшируется.
/// </summary>
public sealed class ShapeConverter : IValueConverter
{
    static readonly string[] Shapes =
    {
        "M24 4 L44 15 L24 26 L4 15 Z M4 15 V35 L24 46 L44 35 V15 M24 26 V46",
        "M24 6 L36 12 L24 18 L12 12 Z M12 12 V38 L24 44 L36 38 V12 M24 18 V44",
        "M24 14 L46 25 L24 36 L2 25 Z M2 25 V33 L24 44 L46 33 V25 M24 36 V44",
    };

    static readonly System.Windows.Media.Geometry?[] Cache = new System.Windows.Media.Geometry?[Shapes.Length];

    public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // A value that is not an int falls back to shape 0. Abs and the modulo keep any int,
        // negative ones included, inside the array bounds.
        int index = value is int kind ? System.Math.Abs(kind) % Shapes.Length : 0;
        // The cache fills lazily and has no lock. Two parallel calls can at worst parse the same
        // shape twice, and either result is equal.
        if (Cache[index] is null)
        {
            var geometry = System.Windows.Media.Geometry.Parse(Shapes[index]);
            // The geometry is frozen so that every card and the render thread can share one cached
            // instance.
            geometry.Freeze();
            Cache[index] = geometry;
        }
        return Cache[index]!;
    }

    public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => throw new System.NotSupportedException();
}
