/*
 * Builds a single, lazily created catalog of editable audit settings, grouped by check id. Each
 * field wraps a getter and setter pair on AuditSettings together with its default, limits and
 * editor kind. The factory helpers adapt typed properties to loosely typed values: whole numbers
 * and reals travel as double, enums as option indices, and string lists as comma text, line text
 * or raw lists. Callers look up a check by id, then count or reset edits against one AuditSettings
 * instance. Check also attaches a preview delegate that renders a sample line from the current
 * settings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Brasanix.Module.FamilyAudit.Audit;

namespace Brasanix.Module.FamilyAudit.Ui;

// Всё, что можно поправить: какие правила, с какими порогами, что думать про
// нераспознанное.
public static class SettingsCatalog
{
    /// <summary>
    /// A fresh AuditSettings is the source of the list defaults passed to the TextList and Chips
    /// fields. Resetting those fields therefore restores whatever AuditSettings initialises them
    /// to, rather than a copy kept here.
    /// </summary>
    static readonly AuditSettings Defaults = new();

    /// <summary>
    /// Null until All is first read; after that the same list is returned on every call.
    /// </summary>
    static List<CheckSettings>? _all;

    /// <summary>
    /// The first access runs Build, so every check and field object is created once and shared by
    /// all callers.
    /// </summary>
    public static IReadOnlyList<CheckSettings> All => _all ??= Build();

    /// <summary>
    /// Matching ignores case, so "FAM.NAME.FAMILY" finds "fam.name.family". Returns the first
    /// match, or null for an unknown id.
    /// </summary>
    public static CheckSettings? For(string checkId) =>
        All.FirstOrDefault(c => string.Equals(c.CheckId, checkId, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Each field that differs from its default counts as one, and each severity override counts as
    /// one more. For example, two changed fields plus one override gives 3.
    /// </summary>
    public static int ChangedCount(AuditSettings s) =>
        All.SelectMany(c => c.Fields).Count(f => f.IsChanged(s)) + s.SeverityOverrides.Count;

    /// <summary>
    /// ResetAll mirrors ChangedCount, so after it returns that count should read zero for the same
    /// instance.
    /// </summary>
    public static void ResetAll(AuditSettings s)
    {
        // Delegates the reset to each field, so each field's own fallback is applied: TextList and
        // PathList fallbacks are joined strings, while Chips fallbacks are the lists themselves.
        foreach (var f in All.SelectMany(c => c.Fields)) f.Reset(s);
        // Overrides are keyed per check rather than held in any field, so they must be cleared
        // separately.
        s.SeverityOverrides.Clear();
    }

    /// <summary>
    /// Fields are listed in the order they are given within each Check. A field with a null label
    /// follows a labelled one and continues it, as with the second spaces flag and the second
    /// multiplier. For a Select, option i maps to the enum value i through the casts in its setter,
    /// so the option order must match the enum's integer values.
    /// </summary>
    static List<CheckSettings> Build() => new()
    {
        Check("fam.name.family",
            Num("Максимальная длина", s => s.MaxNameLength, (s, v) => s.MaxNameLength = (int)v,
                50, "знаков", min: 10, max: 250),
            Text("Запрещённые символы", s => s.ForbiddenChars, (s, v) => s.ForbiddenChars = v,
                "\\/:*?\"<>|{}[]`~", "Подряд, без разделителей. Пробелами занят отдельный флажок."),
            Flag("Пробелы", s => s.NameEdgeSpaces, (s, v) => s.NameEdgeSpaces = v, true,
                "Ругаться на пробелы по краям"),
            Flag(null, s => s.NameDoubleSpaces, (s, v) => s.NameDoubleSpaces = v, true,
                "Ругаться на сдвоенные пробелы")),

        Check("fam.name.types",
            Flag("Правила", s => s.TypeNamesInherit, (s, v) => s.TypeNamesInherit = v, true,
                "Те же длина и символы, что у имени семейства"),
            Num("Своя длина", s => s.TypeNameLength, (s, v) => s.TypeNameLength = (int)v,
                50, "знаков",
                note: "Учитывается, только если галка выше снята.", min: 10, max: 250)),

        Check("fam.name.template",
            TextList("Префиксы КР", s => s.StructuralNamePrefixes, (s, v) => s.StructuralNamePrefixes = v,
                Defaults.StructuralNamePrefixes,
                "Три цифры. Пусто — номер не сверяется, проверяется только форма имени. "
                + "Из документа «ФС_Правила нейминга», лист КР."),
            TextList("Префиксы АР/АИ", s => s.ArchNamePrefixes, (s, v) => s.ArchNamePrefixes = v,
                Defaults.ArchNamePrefixes,
                "По ним и только по ним узнаётся шаблон АР/АИ. Чего нет в списке, проверка "
                + "пропускает молча — так чужие библиотечные семейства не шумят."),
            Chips("Дирекции", s => s.NameDirections, (s, v) => s.NameDirections = v,
                Defaults.NameDirections, "Отдельная часть имени: «Окно_Рен_…». По списку ловится склейка «ОкноРен_…»."),
            Chips("Основы в скобках", s => s.NameBases, (s, v) => s.NameBases = v,
                Defaults.NameBases, "Вторая половина хвоста: «(ОбщМод_Стена)». Пусто — не сверяется."),
            Flag("Нераспознанные", s => s.ReportUnknownNames, (s, v) => s.ReportUnknownNames = v, true,
                "Сообщать «имя не проверял» тихой находкой")),

        Check("fam.name.mixed-alphabet",
            Chips("Исключения", s => s.AlphabetExceptions, (s, v) => s.AlphabetExceptions = v,
                new List<string> { "EI", "IP", "RAL" }, "Слова, где смешение допустимо и ругаться не надо.")),

        Check("fam.materials.unused",
            TextList("Не считать лишними", s => s.UnusedMaterialExceptions,
                (s, v) => s.UnusedMaterialExceptions = v, Defaults.UnusedMaterialExceptions,
                "Материалы из шаблонов Revit: их никто не создавал, они ничему не назначены, и "
                + "«Аналитические панели» вообще не удаляются. Сравнение точное, по имени целиком. "
                + "Очистите список, если хотите видеть и их.")),

        Check("fam.types.duplicate",
            Select("Считать дубликатами", s => (int)s.DuplicateTypes, (s, v) => s.DuplicateTypes = (DuplicateTypesMode)v,
                0, "по всем параметрам", "только по размерным", "по всем, кроме текстовых")),

        Check("fam.params.unused",
            Chips("Не трогать префиксы", s => s.UnusedParameterPrefixes, (s, v) => s.UnusedParameterPrefixes = v,
                new List<string> { "ADSK_" }, "Параметры стандарта живут пустыми по делу — их пропускаем.")),

        Check("fam.params.shared-guid",
            PathList("Файлы ФОП", s => s.SharedParameterFiles, (s, v) => s.SharedParameterFiles = v,
                new List<string>(),
                "По одному пути в строке, свой на каждую дисциплину. Параметр считается верным, если "
                + "нашёлся в любом из них. Пока список пуст, проверка молчит: сверять не с чем. "
                + "Файлы только читаются — ФОП, прописанный в Revit, не подменяется.")),

        Check("fam.flex.types",
            Num("Прервать после", s => s.FlexStopAfter, (s, v) => s.FlexStopAfter = (int)v,
                5, "сломанных типов", min: 1, max: 9999,
                note: "Дальше уже понятно, что семейство не флексится, а время дорогое.")),

        Check("fam.flex.params",
            Real("Пробные множители", s => s.FlexMultiplier1, (s, v) => s.FlexMultiplier1 = v,
                0.5, "× и", step: 0.25, min: 0.1, max: 10),
            Real(null, s => s.FlexMultiplier2, (s, v) => s.FlexMultiplier2 = v,
                2, "× от текущего", step: 0.5, min: 1, max: 10,
                note: "Не минимум и максимум: границы в Revit не объявлены, угадывать их — путь к "
                + "ложным срабатываниям."),
            Flag("Пропускать", s => s.FlexSkipFormula, (s, v) => s.FlexSkipFormula = v, true,
                "Параметры, заданные формулой")),

        Check("fam.nested.audit",
            Num("Предел глубины", s => s.NestedDepth, (s, v) => s.NestedDepth = (int)v,
                4, "уровня", min: 1, max: 10,
                note: "На живом окне вложенность доходит до четырёх: рама → створка → решётка → ламель. "
                + "Каждый уровень — около 390 мс на семейство.")),

        Check("fam.file.oversize",
            Real("Порог веса", s => s.MaxFileSizeMb, (s, v) => s.MaxFileSizeMb = v,
                3, "МБ", step: 0.5, min: 0.5, max: 9999)),

        Check("fam.warnings",
            Select("Ошибкой считать", s => (int)s.WarningsAsError, (s, v) => s.WarningsAsError = (WarningsAsError)v,
                0, "Error и выше", "только неустранимые", "ничего"),
            Chips("Глушить по тексту", s => s.MutedWarnings, (s, v) => s.MutedWarnings = v,
                new List<string>(), "Совпадение по части текста предупреждения.")),
    };

    // ---------- строительные кубики ----------

    static CheckSettings Check(string id, params SettingField[] fields)
        => new(id, fields, Preview(id));

    /// <summary>
    /// Integer properties are exposed as double with step 1 and no decimals. The setter passed in
    /// Build casts back with (int), which drops the fraction: 12.7 becomes 12. Without explicit
    /// limits the range is 0 to 9999.
    /// </summary>
    static SettingField Num(string label, Func<AuditSettings, int> get, Action<AuditSettings, double> set,
        int fallback, string? unit = null, double min = 0, double max = 9999, string? note = null)
        => new(label, FieldKind.Number, s => (double)get(s), (s, v) => set(s, Convert.ToDouble(v)), (double)fallback)
        { Unit = unit, Min = min, Max = max, Note = note, Step = 1, Decimals = 0 };

    /// <summary>
    /// Identical to Num except that the value stays a double, the step can be set, and two decimals
    /// are shown.
    /// </summary>
    static SettingField Real(string? label, Func<AuditSettings, double> get, Action<AuditSettings, double> set,
        double fallback, string? unit = null, double step = 1, double min = 0, double max = 9999, string? note = null)
        => new(label, FieldKind.Number, s => get(s), (s, v) => set(s, Convert.ToDouble(v)), fallback)
        { Unit = unit, Step = step, Min = min, Max = max, Note = note, Decimals = 2 };

    /// <summary>
    /// The incoming value is cast to string, so an editor must hand back a string; a value of
    /// another type throws InvalidCastException.
    /// </summary>
    static SettingField Text(string label, Func<AuditSettings, string> get, Action<AuditSettings, string> set,
        string fallback, string? note = null)
        => new(label, FieldKind.Text, s => get(s), (s, v) => set(s, (string)v), fallback) { Note = note };

    /// <summary>
    /// The label is the row caption and may be null. CheckLabel is the text beside the checkbox
    /// itself.
    /// </summary>
    static SettingField Flag(string? label, Func<AuditSettings, bool> get, Action<AuditSettings, bool> set,
        bool fallback, string checkLabel)
        => new(label, FieldKind.Check, s => get(s), (s, v) => set(s, (bool)v), fallback) { CheckLabel = checkLabel };

    /// <summary>
    /// The stored value is the zero-based option index. Convert.ToInt32 accepts an int or a numeric
    /// value from the editor.
    /// </summary>
    static SettingField Select(string label, Func<AuditSettings, int> get, Action<AuditSettings, int> set,
        int fallback, params string[] options)
        => new(label, FieldKind.Select, s => get(s), (s, v) => set(s, Convert.ToInt32(v)), fallback) { Options = options };

    /// <summary>
    /// A list is edited as one comma-separated string and parsed back by Split. The fallback is
    /// joined too, so defaults are compared and reset as text.
    /// </summary>
    static SettingField TextList(string label, Func<AuditSettings, List<string>> get, Action<AuditSettings, List<string>> set,
        List<string> fallback, string? note = null)
        => new(label, FieldKind.Text, s => Join(get(s)), (s, v) => set(s, Split((string)v)), Join(fallback))
        { Note = note, Multiline = true };

    // Пути на отдельные строки: Windows-путь сам со слешами и пробелами, между
    // строками любой разделитель оказался бы в самом пути.
    static SettingField PathList(string label, Func<AuditSettings, List<string>> get, Action<AuditSettings, List<string>> set,
        List<string> fallback, string? note = null)
        => new(label, FieldKind.Text, s => Lines(get(s)), (s, v) => set(s, SplitLines((string)v)), Lines(fallback))
        { Note = note, Multiline = true };

    /// <summary>
    /// A null list produces an empty string rather than an exception.
    /// </summary>
    static string Lines(List<string> list) => string.Join(Environment.NewLine, list ?? new List<string>());

    /// <summary>
    /// A comma does not separate entries here, so paths that contain commas survive intact. A CRLF
    /// pair leaves an empty piece between CR and LF, which RemoveEmptyEntries drops. For example,
    /// "C:\a b\x.txt\r\nD:\y.txt" gives two paths with their inner spaces kept.
    /// </summary>
    static List<string> SplitLines(string text)
        => (text ?? string.Empty).Split(new[] { '\r', '\n', ';' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(s => s.Trim()).Where(s => s.Length > 0).ToList();

    /// <summary>
    /// Joins with a comma and a space; Split trims that space back off, so a round trip keeps the
    /// entries unchanged.
    /// </summary>
    static string Join(List<string> list) => string.Join(", ", list ?? new List<string>());

    /// <summary>
    /// Accepts commas, semicolons and line breaks as separators, trims each entry and drops blanks.
    /// For example, "ADSK_, ;  X\r\n" gives ["ADSK_", "X"].
    /// </summary>
    static List<string> Split(string text)
        => (text ?? string.Empty).Split(new[] { ',', ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(s => s.Trim()).Where(s => s.Length > 0).ToList();

    /// <summary>
    /// The value passes through as a List&lt;string&gt;, with no text conversion, so the editor
    /// must supply that exact type.
    /// </summary>
    static SettingField Chips(string label, Func<AuditSettings, List<string>> get, Action<AuditSettings, List<string>> set,
        List<string> fallback, string? note = null)
        => new(label, FieldKind.Chips, s => get(s), (s, v) => set(s, (List<string>)v), fallback) { Note = note };

    // Пример, собранный из текущих настроек.
    static Func<AuditSettings, string>? Preview(string id) => id switch
    {
        "fam.name.family" => s =>
            $"«Дверь··900х2100·» — 43 знака из {s.MaxNameLength}"
            + (s.NameEdgeSpaces || s.NameDoubleSpaces ? ", лишние пробелы" : string.Empty),
        "fam.name.types" => s => $"«ЕІ30·900х2100» — длина считается по {s.EffectiveTypeNameLength}",
        "fam.name.template" => s =>
            $"264_Арм края проема (ОбщМод_Стена) — префикс "
            + (s.StructuralNamePrefixes.Count == 0 ? "не сверяется" : $"из {s.StructuralNamePrefixes.Count} номеров")
            + ", код категории сверяется с настоящей",
        "fam.name.mixed-alphabet" => s =>
            s.IsAlphabetException("EI30") ? "«ЕІ30» пропущено: подходит под исключения"
            : "Е І — U+0415 U+0406 → E I — U+0045 U+0049",
        "fam.types.duplicate" => s =>
            $"«900х2100» и «900х2100_2» совпадают {DuplicateText(s.DuplicateTypes)}",
        "fam.params.unused" => s =>
            s.HasImmunePrefix("ADSK_Примечание") ? "«ADSK_Примечание» пропущен по префиксу"
            : "Параметр «Примечание_2» нигде не используется",
        "fam.params.shared-guid" => s =>
            s.SharedParameterFiles.Count == 0
                ? "Список ФОП пуст — проверка молчит"
                : $"«ADSK_Размер_Высота»: имя есть в ФОП, а идентификатор другой "
                + $"(файлов в списке: {s.SharedParameterFiles.Count})",
        "fam.flex.types" => s => $"Прервёмся после {s.FlexStopAfter} сломанных типов",
        "fam.flex.params" => s =>
            $"«Ширина» при × {Show(s.FlexMultiplier1)} — геометрия пропадает",
        "fam.nested.audit" => s =>
            $"«Окно → Рама → Створка» — заходим на {s.NestedDepth} "
            + $"уровня, имена вложенных не проверяются",
        "fam.file.oversize" => s => $"4,2 МБ на диске при пороге {Show(s.MaxFileSizeMb)} МБ",
        "fam.warnings" => s => $"2 предупреждения, ошибкой считаем {WarningsText(s.WarningsAsError)}"
            + (s.MutedWarnings.Count == 0 ? string.Empty : $", заглушено {s.MutedWarnings.Count}"),
        _ => null,
    };

    /// <summary>
    /// Shows up to three decimals and drops trailing zeros, using the current culture's separator:
    /// 3 gives "3", 2.5 gives "2,5" under a comma culture, and 0.1234 rounds to "0,123".
    /// </summary>
    static string Show(double value) => value.ToString("0.###", CultureInfo.CurrentCulture);

    /// <summary>
    /// Any mode other than SizeOnly or ExceptText, including undefined values, falls back to the
    /// all-parameters wording. These texts repeat the option labels of the matching Select, so a
    /// change to one should be made in both.
    /// </summary>
    static string DuplicateText(DuplicateTypesMode mode) => mode switch
    {
        DuplicateTypesMode.SizeOnly => "только по размерным",
        DuplicateTypesMode.ExceptText => "по всем, кроме текстовых",
        _ => "по всем параметрам",
    };

    /// <summary>
    /// Same fallback rule as DuplicateText: anything other than FatalOnly or Nothing reads as the
    /// default wording, which matches the first option of the warnings Select.
    /// </summary>
    static string WarningsText(WarningsAsError mode) => mode switch
    {
        WarningsAsError.FatalOnly => "только неустранимые",
        WarningsAsError.Nothing => "ничего",
        _ => "Error и выше",
    };
}
