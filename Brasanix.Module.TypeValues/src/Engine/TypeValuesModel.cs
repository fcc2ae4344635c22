/*
 * Reads a family document into a snapshot: one column description per family parameter, one row of
 * display strings per family type, and the family name, category, path, current type and document
 * units. Read collects the parameters first, sorted by group rank while keeping the manager's
 * order inside a group. It then fills option lists for editable choice parameters, converts each
 * type's values to text, and finally adds values already set in the types to those option lists.
 * TypeParam decides through Locked whether a column can be edited. TypeNumber holds the text
 * conversions for numbers and yes/no flags. Many Revit calls are wrapped so that a failing
 * parameter, type or lookup yields an empty or default value instead of an exception.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Brasanix.Core;

namespace Brasanix.Module.TypeValues.Engine;

/// <summary>
/// Параметр семейства — колонка таблицы.
/// </summary>
public sealed class TypeParam
{
    public string Name = string.Empty;
    public string Group = "Прочее";
    /// <summary>
    /// The default places a column after every column with a lower rank when parameters are ordered
    /// by GroupRank.
    /// </summary>
    public int GroupRank = int.MaxValue;
    public BrasanixParamKind Kind = BrasanixParamKind.Other;
    public string Unit = string.Empty;
    public bool IsInstance;
    public bool IsShared;
    public bool ByFormula;
    public bool IsReporting;
    public string Formula = string.Empty;
    public string Locked = string.Empty;
    /// <summary>
    /// ReadParam sets this from units.FactorOf(Kind), the same factor ValueText divides stored
    /// doubles by for display.
    /// </summary>
    public double ToInternal = 1.0;
    /// <summary>
    /// Filled only for editable choice parameters by Options, then extended by Adopt; it stays
    /// empty for every other column.
    /// </summary>
    public List<string> Options = new List<string>();

    /// <summary>Пусто — менять можно; иначе строка объясняет почему.</summary>
    public bool Editable { get { return Locked.Length == 0; } }

    public bool Numeric { get { return BrasanixParamKinds.IsNumeric(Kind); } }

    /// <summary>Единица или вид значения.</summary>
    public string Caption
    {
        get
        {
            // A unit label takes precedence over the kind word, so a numeric column with a unit
            // shows the unit rather than число.
            if (Unit.Length > 0) return Unit;
            switch (Kind)
            {
                case BrasanixParamKind.YesNo: return "да/нет";
                case BrasanixParamKind.Text: return "текст";
                case BrasanixParamKind.Choice: return "список";
                case BrasanixParamKind.Integer: return "целое";
                case BrasanixParamKind.Number: return "число";
                default: return string.Empty;
            }
        }
    }

    public ValueChip Chip
    {
        get
        {
            switch (Kind)
            {
                case BrasanixParamKind.YesNo: return ValueChip.YesNo;
                case BrasanixParamKind.Choice: return ValueChip.Choice;
                case BrasanixParamKind.Text: return ValueChip.Text;
                // Integer, Number, Other and any other kind all map to Dimension.
                default: return ValueChip.Dimension;
            }
        }
    }

    public double DefaultWidth
    {
        get
        {
            switch (Kind)
            {
                case BrasanixParamKind.YesNo: return 64;
                case BrasanixParamKind.Text:
                case BrasanixParamKind.Choice: return 140;
                default: return 96;
            }
        }
    }

    public string Tip()
    {
        string text = Name;
        string caption = Caption;
        if (caption.Length > 0) text += " · " + caption;
        if (IsInstance) text += " · экземпляр";
        if (IsShared) text += " · общий";
        // A formula takes the second line ahead of the lock reason. If ByFormula holds but Formula
        // is empty, the lock text Значение ведёт формула appears instead. For example, an instance
        // parameter Width with unit mm and formula Length / 2 gives "Width · mm · экземпляр" and
        // then the line "= Length / 2".
        if (ByFormula && Formula.Length > 0) text += "\n= " + Formula;
        else if (Locked.Length > 0) text += "\n" + Locked;
        return text;
    }
}

/// <summary>Значения одного типоразмера; отсутствующий параметр — пустая строка.</summary>
public sealed class TypeValuesRow
{
    public string Name = string.Empty;
    /// <summary>
    /// The ordinal comparer means keys must match TypeParam.Name exactly, case included.
    /// </summary>
    public Dictionary<string, string> Values = new Dictionary<string, string>(System.StringComparer.Ordinal);

    public string Value(string param)
    {
        string text;
        // A null parameter name, a missing key and a stored null all give an empty string.
        return param != null && Values.TryGetValue(param, out text) ? (text ?? string.Empty) : string.Empty;
    }
}

/// <summary>Одно чтение документа.</summary>
public sealed class TypeValuesSnapshot
{
    public string FamilyName = string.Empty;
    public string Category = string.Empty;
    public string Path = string.Empty;
    public string CurrentType = string.Empty;
    public List<TypeParam> Params = new List<TypeParam>();
    public List<TypeValuesRow> Types = new List<TypeValuesRow>();
    public BrasanixUnits Units = new BrasanixUnits();
}

public static class TypeNumber
{
    /// <summary>
    /// Rounds to three decimals in the current culture; 1234.0004 prints as 1234 and 2.5 as 2.5
    /// with the decimal mark of that culture and no group separators.
    /// </summary>
    public static string Text(double value)
    {
        double rounded = System.Math.Round(value, 3);
        // The whole-number test runs on the rounded value, so 2.9996 becomes 3 and prints without
        // a decimal mark.
        if (System.Math.Abs(rounded - System.Math.Round(rounded)) < 1e-9)
            return System.Math.Round(rounded).ToString("0", CultureInfo.CurrentCulture);
        return rounded.ToString("0.###", CultureInfo.CurrentCulture);
    }

    public static double? Parse(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Ordinary, no-break and narrow no-break spaces are removed, and a comma becomes a point.
        // So "1 234,5" parses as 1234.5. A comma used as a group separator, as in 1,234.5, becomes
        // 1.234.5 and gives null.
        string clean = text.Trim()
            .Replace("\u00A0", string.Empty)
            .Replace("\u202F", string.Empty)
            .Replace(" ", string.Empty)
            .Replace(',', '.');
        double value;
        // NumberStyles.Float accepts a sign, a decimal point and an exponent, but no group
        // separators.
        return double.TryParse(clean, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : (double?)null;
    }

    public static bool? ParseFlag(string text)
    {
        // Matching ignores case and surrounding spaces. Null or empty text counts as false, and
        // any unrecognised word gives null.
        switch ((text ?? string.Empty).Trim().ToLowerInvariant())
        {
            case "да":
            case "true":
            case "истина":
            case "yes":
            case "+":
            case "1":
                return true;
            case "нет":
            case "false":
            case "ложь":
            case "no":
            case "-":
            case "0":
            case "":
                return false;
            default:
                return null;
        }
    }

    public static string Flag(bool value)
    {
        // These words lower-case to да and нет, so ParseFlag reads them back as true and false.
        return value ? "Да" : "Нет";
    }
}

public static class TypeValuesRead
{
    /// <summary>Чем помечена пустая ячейка списка.</summary>
    public const string Empty = "(нет)";

    public static TypeValuesSnapshot Read(Document doc)
    {
        TypeValuesSnapshot snapshot = new TypeValuesSnapshot();
        // A null document or a project document gives an empty snapshot with default fields, never
        // null.
        if (doc == null || !doc.IsFamilyDocument) return snapshot;

        snapshot.FamilyName = NameOf(doc);
        snapshot.Path = doc.PathName ?? string.Empty;
        snapshot.Category = CategoryOf(doc);
        snapshot.Units = BrasanixUnits.Read(doc);

        FamilyManager fm = doc.FamilyManager;
        // Without a family manager the snapshot keeps its header data but has no parameters or
        // types.
        if (fm == null) return snapshot;
        // Failing to read the current type leaves its name empty and does not stop the read.
        try { snapshot.CurrentType = fm.CurrentType == null ? string.Empty : (fm.CurrentType.Name ?? string.Empty); }
        catch (System.Exception) { }

        // Each pair keeps a Revit parameter next to its column, so ReadType can read values in the
        // same order as Params.
        List<KeyValuePair<FamilyParameter, TypeParam>> pairs = Parameters(fm, snapshot.Units);
        snapshot.Params = pairs.Select(pair => pair.Value).ToList();
        // Options must run before Adopt, because Adopt only extends lists that Options has already
        // filled.
        Options(doc, snapshot.Params);
        foreach (FamilyType type in AllTypes(fm))
        {
            snapshot.Types.Add(ReadType(type, pairs, snapshot.Units));
        }
        Adopt(snapshot);
        return snapshot;
    }

    private static List<FamilyType> AllTypes(FamilyManager fm)
    {
        try
        {
            List<FamilyType> types = fm.Types.Cast<FamilyType>().ToList();
            // Types with empty names are dropped unless every type is unnamed, in which case all
            // of them are kept.
            List<FamilyType> named = types.Where(t => !string.IsNullOrEmpty(t.Name)).ToList();
            return named.Count > 0 ? named : types;
        }
        catch (System.Exception) { return new List<FamilyType>(); }
    }

    private static List<KeyValuePair<FamilyParameter, TypeParam>> Parameters(FamilyManager fm, BrasanixUnits units)
    {
        List<KeyValuePair<FamilyParameter, TypeParam>> pairs = new List<KeyValuePair<FamilyParameter, TypeParam>>();
        try
        {
            foreach (FamilyParameter fp in fm.GetParameters())
            {
                // A parameter that fails to read is skipped on its own. The outer catch covers a
                // failing GetParameters and logs it.
                try { pairs.Add(new KeyValuePair<FamilyParameter, TypeParam>(fp, ReadParam(fp, units))); }
                catch (System.Exception) { continue; }
            }
        }
        catch (System.Exception error) { BrasanixLog.Write("значения типов: параметры не прочитались — " + error.Message); }
        // The original index breaks ties between equal ranks. With ranks 2, 1, 2 for A, B, C, the
        // columns come out B, A, C.
        return pairs.Select((pair, index) => new { pair, index })
            .OrderBy(x => x.pair.Value.GroupRank).ThenBy(x => x.index)
            .Select(x => x.pair).ToList();
    }

    private static TypeParam ReadParam(FamilyParameter p, BrasanixUnits units)
    {
        Definition definition = p.Definition;
        string group = BrasanixParamGroups.LabelOf(definition);
        TypeParam info = new TypeParam
        {
            Name = definition.Name,
            Group = string.IsNullOrWhiteSpace(group) ? "Прочее" : group,
            GroupRank = BrasanixParamGroups.RankOf(definition, group),
            IsInstance = p.IsInstance,
            IsShared = p.IsShared,
            IsReporting = p.IsReporting,
            Formula = p.Formula ?? string.Empty,
            ByFormula = p.IsDeterminedByFormula,
            Kind = BrasanixFamilyRead.KindOf(p),
        };
        info.ToInternal = units.FactorOf(info.Kind);
        info.Unit = units.LabelOf(info.Kind);
        Lock(info, p);
        return info;
    }

    private static void Lock(TypeParam info, FamilyParameter p)
    {
        // The checks run in priority order and the first match wins. A formula-driven reporting
        // parameter is therefore described by its formula, and kind Other is locked only when no
        // earlier reason applies.
        if (info.ByFormula) { info.Locked = "Значение ведёт формула"; return; }
        if (info.IsReporting) { info.Locked = "Отчётный параметр: значение приходит из геометрии"; return; }
        if (BrasanixFamilyRead.IsReadOnly(p)) { info.Locked = "Только для чтения"; return; }
        if (info.Kind == BrasanixParamKind.Other) info.Locked = "Тип значения таблица не правит";
    }

    private static TypeValuesRow ReadType(FamilyType type, List<KeyValuePair<FamilyParameter, TypeParam>> parameters, BrasanixUnits units)
    {
        TypeValuesRow row = new TypeValuesRow { Name = type.Name ?? string.Empty };
        foreach (KeyValuePair<FamilyParameter, TypeParam> pair in parameters)
        {
            // ValueText never throws; any failure arrives here as an empty string.
            string value = ValueText(type, pair.Key, pair.Value, units);
            // «(нет)» — только там, куда можно записать.
            if (value.Length == 0 && pair.Value.Kind == BrasanixParamKind.Choice && pair.Value.Editable)
                value = Empty;
            // Values are keyed by name, so when two parameters share a name the later value is the
            // one kept in the row.
            row.Values[pair.Value.Name] = value;
        }
        return row;
    }

    /// <summary>Значения, уже стоящие в типах, добавляются в варианты списка.</summary>
    private static void Adopt(TypeValuesSnapshot snapshot)
    {
        foreach (TypeParam info in snapshot.Params)
        {
            // Only locked choice columns reach here with no options, because editable ones always
            // begin with (нет); locked lists therefore stay empty.
            if (info.Kind != BrasanixParamKind.Choice || info.Options.Count == 0) continue;
            foreach (TypeValuesRow row in snapshot.Types)
            {
                string value = row.Value(info.Name);
                // The (нет) marker that ReadType writes is already the first option, so it is not
                // added again. Other values missing from the list are appended at the end in type
                // order.
                if (value.Length > 0 && !info.Options.Any(o => string.Equals(o, value, System.StringComparison.Ordinal)))
                    info.Options.Add(value);
            }
        }
    }

    private static string ValueText(FamilyType type, FamilyParameter p, TypeParam info, BrasanixUnits units)
    {
        try
        {
            switch (p.StorageType)
            {
                case StorageType.Double:
                    double? raw = type.AsDouble(p);
                    if (!raw.HasValue) return string.Empty;
                    double factor = units.FactorOf(info.Kind);
                    // A factor within 1e-12 of zero is skipped to avoid dividing by it. For
                    // example, a raw value of 5 with a factor of 2 is shown as 2.5.
                    double shown = System.Math.Abs(factor) < 1e-12 ? raw.Value : raw.Value / factor;
                    return TypeNumber.Text(shown);
                case StorageType.Integer:
                    int? whole = type.AsInteger(p);
                    if (!whole.HasValue) return string.Empty;
                    // Yes/no values are stored as integers, and any non-zero value shows as Да.
                    return info.Kind == BrasanixParamKind.YesNo ? TypeNumber.Flag(whole.Value != 0) : whole.Value.ToString();
                case StorageType.String:
                    return type.AsString(p) ?? string.Empty;
                default:
                    // Element ids and any other storage type fall back to Revit's own formatted
                    // value string.
                    return type.AsValueString(p) ?? string.Empty;
            }
        }
        catch (System.Exception) { return string.Empty; }
    }

    /// <summary>
    /// Варианты списка: материалы проекта или типоразмеры загруженных семейств,
    /// первым — «(нет)».
    /// </summary>
    private static void Options(Document doc, List<TypeParam> parameters)
    {
        // Locked choice columns get no options at all.
        List<TypeParam> choice = parameters.Where(p => p.Kind == BrasanixParamKind.Choice && p.Editable).ToList();
        if (choice.Count == 0) return;

        // Both name lists are collected once and shared by every choice column; ToList gives each
        // column its own copy.
        List<string> materials = Names<Material>(doc);
        List<string> types = Names<FamilySymbol>(doc);
        foreach (TypeParam p in choice)
            p.Options = new List<string> { Empty }.Concat(IsMaterial(p) ? materials : types).ToList();
    }

    private static bool IsMaterial(TypeParam p)
    {
        // A name fragment is the only test that makes a column offer materials; every other choice
        // column offers loaded family type names.
        return p.Name.IndexOf("материал", System.StringComparison.CurrentCultureIgnoreCase) >= 0
            || p.Name.IndexOf("material", System.StringComparison.OrdinalIgnoreCase) >= 0
            || p.Name.IndexOf("отделк", System.StringComparison.CurrentCultureIgnoreCase) >= 0;
    }

    private static List<string> Names<T>(Document doc) where T : Element
    {
        try
        {
            // Blank names are dropped, exact duplicates collapse to one, and the result is sorted
            // for the current culture.
            return new FilteredElementCollector(doc).OfClass(typeof(T))
                .Select(e => e.Name)
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Distinct(System.StringComparer.Ordinal)
                .OrderBy(n => n, System.StringComparer.CurrentCulture)
                .ToList();
        }
        catch (System.Exception) { return new List<string>(); }
    }

    private static string NameOf(Document doc)
    {
        string title = doc.Title ?? string.Empty;
        // Only a trailing .rfa is cut, ignoring case, so Door.RFA becomes Door. An empty title
        // becomes Без имени.
        if (title.EndsWith(".rfa", System.StringComparison.OrdinalIgnoreCase)) title = title.Substring(0, title.Length - 4);
        return title.Length > 0 ? title : "Без имени";
    }

    private static string CategoryOf(Document doc)
    {
        try
        {
            // A missing owner family or category, a blank name, or an exception all fall back to
            // Без категории.
            string name = doc.OwnerFamily == null || doc.OwnerFamily.FamilyCategory == null ? null : doc.OwnerFamily.FamilyCategory.Name;
            if (!string.IsNullOrWhiteSpace(name)) return name;
        }
        catch (System.Exception) { }
        return "Без категории";
    }
}
