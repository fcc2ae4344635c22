/*
 * Holds the family-audit options, reads them from and writes them to a plain key = value text
 * file, and answers the small questions checks ask about them: is a check on, which severity
 * overrides it, and is a token, prefix, material or warning text exempt. Load starts from the
 * property defaults and passes each usable line to Apply, so any key that is absent or fails to
 * parse keeps its default. Current caches one loaded instance for the process. Save writes the
 * whole object back in the same key format and then makes itself Current. Clone gives an editor an
 * independent copy, so edits reach Current only through Save.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Brasanix.Core;

namespace Brasanix.Module.FamilyAudit.Audit;

/// <summary>
/// Что проверять и с какой строгостью.
///
/// Файл <c>family-audit.cfg</c> в папке настроек правится в Блокноте, ключи по-русски.
/// </summary>
public sealed class AuditSettings
{
    /// <summary>
    /// Apply takes only positive integers from the file, so a value of 0 or -5 leaves the limit at
    /// 50.
    /// </summary>
    public int MaxNameLength { get; set; } = 50;

    /// <summary>
    /// Taken from the file as the whole trimmed value and not split like the list settings, so
    /// commas and semicolons here count as characters.
    /// </summary>
    public string ForbiddenChars { get; set; } = "\\/:*?\"<>|{}[]`~";

    /// <summary>Пробелы в начале и в конце имени.</summary>
    public bool NameEdgeSpaces { get; set; } = true;

    /// <summary>Сдвоенные пробелы внутри имени.</summary>
    public bool NameDoubleSpaces { get; set; } = true;

    /// <summary>
    /// When true, EffectiveTypeNameLength uses MaxNameLength, and TypeNameLength is kept but not
    /// used.
    /// </summary>
    public bool TypeNamesInherit { get; set; } = true;

    public int TypeNameLength { get; set; } = 50;

    /// <summary>Подстроки, которые разрешено писать смесью алфавитов. Подстрокой, без учёта регистра.</summary>
    public List<string> AlphabetExceptions { get; set; } = new() { "EI", "IP", "RAL" };

    /// <summary>
    /// The префиксы-кр key replaces this whole list. The value is split on commas and semicolons,
    /// so an entry can contain neither.
    /// </summary>
    public List<string> StructuralNamePrefixes { get; set; } = new()
    {
        "022", "023", "120", "125", "170", "201", "204", "205", "210", "211", "222", "225", "230",
        "231", "232", "233", "235", "240", "242", "243", "250", "251", "253", "255", "257", "258",
        "264", "280", "300", "310", "311", "312", "313", "314", "315", "316", "320", "350", "351",
        "352", "353", "354", "356", "361", "363", "485", "650", "785"
    };

    /// <summary>
    /// The префиксы-ар key replaces this whole list, just like StructuralNamePrefixes. Save writes
    /// it back as one comma-joined line.
    /// </summary>
    public List<string> ArchNamePrefixes { get; set; } = new()
        { "AR", "ПР", "ТА", "Базовая стена", "Витраж", "Водоотводный лоток", "Ворота", "Дверь",
          "Деформационный шов", "Кожух для кондиционера", "Кожухи для кондиционеров", "Козырек",
          "Колесоотбойник", "Колонна", "Лестница металлическая", "Лестницы металлическая",
          "Лестничная клетка", "Лестничная площадка", "Лестничный марш", "Люк", "Лючок", "Марка",
          "Маркер", "Многослойный потолок", "Наименование элемента", "Накладка", "Ограждение",
          "Ограждение металлическое", "Ограничитель открывания двери", "Окно", "Оформление",
          "Панель витража", "Перекрытие", "Плинтус", "Полотенцесушитель", "Постамат",
          "Почтовое отделение под спам", "Почтовые ящики", "Приямок", "Профиль", "Раковина",
          "Решетка", "Указатель", "Фартук", "Фасонный элемент", "Фундамент", "Шкаф", "Шкаф-пакет"
        };

    /// <summary>
    /// An empty дирекции-имени value gives an empty list, not the defaults. The same holds for
    /// every list key.
    /// </summary>
    public List<string> NameDirections { get; set; } = new() { "Рен", "ПИК-СЭМ", "СКБ", "АИ" };

    /// <summary>Сообщать ли об имени, не распознанном ни одним набором.</summary>
    public bool ReportUnknownNames { get; set; } = true;

    /// <summary>
    /// The основы-имени key replaces this whole list.
    /// </summary>
    public List<string> NameBases { get; set; } = new()
        { "РабПлоск", "Балка", "Грань", "Линия", "Плита", "Стена", "2ур", "Перекр" };

    /// <summary>Материалы шаблонов Revit, поимённо: удалить их нельзя.</summary>
    public List<string> UnusedMaterialExceptions { get; set; } = new()
    {
        "Аналитические панели", "По умолчанию", "Стекло", "Стена по умолчанию", "Крыша по умолчанию",
        "Источник света по умолчанию", "Условный материал-отделка"
    };

    /// <summary>
    /// Defaults to the enum's zero value. Apply maps file values outside 0..2 back to 0.
    /// </summary>
    public DuplicateTypesMode DuplicateTypes { get; set; }

    /// <summary>
    /// HasImmunePrefix matches these at the start of a parameter name, ignoring case.
    /// </summary>
    public List<string> UnusedParameterPrefixes { get; set; } = new() { "ADSK_" };

    /// <summary>Пути к файлам общих параметров, разделитель точка с запятой.</summary>
    public List<string> SharedParameterFiles { get; set; } = new();

    /// <summary>
    /// Only positive integers from the file replace the default.
    /// </summary>
    public int FlexStopAfter { get; set; } = 5;

    /// <summary>
    /// Read through Num, so both 0.5 and 0,5 are accepted. Zero and negative values are ignored.
    /// </summary>
    public double FlexMultiplier1 { get; set; } = 0.5;

    /// <summary>
    /// Same parsing as FlexMultiplier1. Save writes the value back with a dot and at most three
    /// decimals.
    /// </summary>
    public double FlexMultiplier2 { get; set; } = 2;

    /// <summary>
    /// Set through Flag, so only да, true or 1 in the file turn it on.
    /// </summary>
    public bool FlexSkipFormula { get; set; } = true;

    /// <summary>На сколько уровней открывать вложенные семейства.</summary>
    public int NestedDepth { get; set; } = 4;

    /// <summary>
    /// Saved with at most three decimals, so 3.14159 is written as 3.142 and reads back as that
    /// value.
    /// </summary>
    public double MaxFileSizeMb { get; set; } = 3;

    /// <summary>
    /// IsMutedWarning matches these as substrings, so one entry silences every warning text that
    /// contains it.
    /// </summary>
    public List<string> MutedWarnings { get; set; } = new();

    /// <summary>Проверки, которые пользователь выключил.</summary>
    public List<string> DisabledChecks { get; set; } = new();

    /// <summary>
    /// Важность, назначенная проверке вручную. Ключ это <c>id</c> проверки.
    /// Пишется в файл ключом <c>важность-&lt;id&gt; = Замечание</c>.
    /// </summary>
    public Dictionary<string, Severity> SeverityOverrides { get; set; }
        = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Stored in the file as an integer from 0 to 2. Any other value loads as 0.
    /// </summary>
    public WarningsAsError WarningsAsError { get; set; }

    /// <summary>Включена ли проверка.</summary>
    public bool IsEnabled(string checkId)
        => !DisabledChecks.Contains(checkId, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Every case-insensitive match is removed before re-adding, so the list never holds the id
    /// twice. Enabling simply leaves the id removed.
    /// </summary>
    public void SetEnabled(string checkId, bool enabled)
    {
        DisabledChecks.RemoveAll(id => string.Equals(id, checkId, StringComparison.OrdinalIgnoreCase));
        if (!enabled)
        {
            DisabledChecks.Add(checkId);
        }
    }

    /// <summary>Назначенная важность проверки или <c>null</c>.</summary>
    public Severity? SeverityOf(string checkId)
    {
        // Guarded because a Dictionary lookup with a null key throws.
        if (checkId == null)
        {
            return null;
        }
        return SeverityOverrides.TryGetValue(checkId, out var severity) ? severity : (Severity?)null;
    }

    public void SetSeverity(string checkId, Severity? severity)
    {
        if (checkId == null)
        {
            return;
        }
        // A null severity clears the override. ApplySeverityOverrides then leaves that check's
        // findings at the severity the run gave them.
        if (severity.HasValue)
        {
            SeverityOverrides[checkId] = severity.Value;
        }
        else
        {
            SeverityOverrides.Remove(checkId);
        }
    }

    /// <summary>
    /// With inheritance on and MaxNameLength 60, this gives 60 whatever TypeNameLength holds. With
    /// inheritance off, it gives TypeNameLength.
    /// </summary>
    public int EffectiveTypeNameLength => TypeNamesInherit ? MaxNameLength : TypeNameLength;

    /// <summary>
    /// Case-insensitive substring test under the current culture: with the exception EI, the token
    /// EI60 is exempt. Empty entries are skipped because an empty substring would match every
    /// token.
    /// </summary>
    public bool IsAlphabetException(string token)
    {
        if (string.IsNullOrEmpty(token) || AlphabetExceptions.Count == 0)
        {
            return false;
        }
        return AlphabetExceptions.Any(
            e => !string.IsNullOrEmpty(e) && token.IndexOf(e, StringComparison.CurrentCultureIgnoreCase) >= 0);
    }

    /// <summary>
    /// Start-of-name test: ADSK_Марка matches ADSK_, while Марка_ADSK_ does not. Empty prefixes are
    /// skipped for the same reason as in IsAlphabetException.
    /// </summary>
    public bool HasImmunePrefix(string parameterName)
    {
        if (string.IsNullOrEmpty(parameterName))
        {
            return false;
        }
        return UnusedParameterPrefixes.Any(
            p => !string.IsNullOrEmpty(p) && parameterName.StartsWith(p, StringComparison.CurrentCultureIgnoreCase));
    }

    /// <summary>
    /// Whole-name comparison, unlike the substring tests: Стекло matches only a material named
    /// exactly Стекло, in any letter case.
    /// </summary>
    public bool IsMaterialException(string materialName)
    {
        if (string.IsNullOrEmpty(materialName) || UnusedMaterialExceptions.Count == 0)
        {
            return false;
        }
        return UnusedMaterialExceptions.Any(
            m => string.Equals(m, materialName, StringComparison.CurrentCultureIgnoreCase));
    }

    /// <summary>
    /// Substring test like IsAlphabetException. An empty warning text or an empty mute list never
    /// matches.
    /// </summary>
    public bool IsMutedWarning(string text)
    {
        if (string.IsNullOrEmpty(text) || MutedWarnings.Count == 0)
        {
            return false;
        }
        return MutedWarnings.Any(
            m => !string.IsNullOrEmpty(m) && text.IndexOf(m, StringComparison.CurrentCultureIgnoreCase) >= 0);
    }

    /// <summary>Включённые проверки по всему реестру.</summary>
    public List<string> EnabledCheckIds()
        => BrasanixRegistry.Checks
            .Where(c => IsEnabled(c.Meta.Id))
            .OrderBy(c => c.Meta.Order)
            .Select(c => c.Meta.Id)
            .ToList();

    /// <summary>Включённые проверки семейства.</summary>
    public List<string> FamilyCheckIds()
        => BrasanixRegistry.Checks
            .Where(c => c.Meta.Scope == CheckScope.FamilyDocument)
            .Where(c => IsEnabled(c.Meta.Id))
            .OrderBy(c => c.Meta.Order)
            .Select(c => c.Meta.Id)
            .ToList();

    /// <summary>
    /// Loaded lazily on first access and then reused. Edits made to the file on disk are not seen
    /// until Save replaces the instance.
    /// </summary>
    public static AuditSettings Current => _current ?? (_current = Load());
    private static AuditSettings? _current;

    public static string FilePath => Path.Combine(BrasanixPaths.Config, "family-audit.cfg");

    /// <summary>
    /// Never throws. A missing file gives pure defaults. A read failure is logged, and the object
    /// comes back with whatever lines were applied before the failure.
    /// </summary>
    public static AuditSettings Load()
    {
        var settings = new AuditSettings();
        try
        {
            if (!File.Exists(FilePath))
            {
                return settings;
            }
            foreach (var rawLine in File.ReadAllLines(FilePath, Encoding.UTF8))
            {
                // Trimmed first, so blank lines made of spaces and indented # comments are skipped
                // too.
                var line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }
                // Only the first = splits the line, so a value may itself contain =.
                var separator = line.IndexOf('=');
                // Lines without = and lines starting with = have no key, so they are skipped.
                if (separator <= 0)
                {
                    continue;
                }
                // Keys are lowercased invariantly, so МАКС-ДЛИНА-ИМЕНИ still matches the lowercase
                // cases in Apply.
                var key = line.Substring(0, separator).Trim().ToLowerInvariant();
                var value = line.Substring(separator + 1).Trim();
                // Lines are applied in file order, so a repeated key overwrites the earlier one.
                // List keys replace the whole list instead of adding to it.
                settings.Apply(key, value);
            }
        }
        catch (Exception exception)
        {
            BrasanixLog.Write("audit: настройки не прочитались, беру значения по умолчанию", exception);
        }
        return settings;
    }

    /// <summary>
    /// Keys that match no case fall through the switch and are ignored.
    /// </summary>
    private void Apply(string key, string value)
    {
        // Severity lines carry the check id inside the key, so they are handled before the switch.
        // Load has already lowercased the id, which the case-insensitive comparer of
        // SeverityOverrides tolerates.
        if (key.StartsWith("важность-", StringComparison.Ordinal))
        {
            var id = key.Substring("важность-".Length).Trim();
            var severity = ParseSeverity(value);
            // An empty id or an unrecognised severity word drops the line silently.
            if (id.Length > 0 && severity.HasValue)
            {
                SeverityOverrides[id] = severity.Value;
            }
            return;
        }
        switch (key)
        {
            case "макс-длина-имени":
                // Non-numeric, zero and negative values keep the current limit.
                if (Int(value, out var maxName) && maxName > 0)
                {
                    MaxNameLength = maxName;
                }
                break;
            case "запрещённые-символы":
                ForbiddenChars = value;
                break;
            case "пробелы-по-краям":
                NameEdgeSpaces = Flag(value);
                break;
            case "сдвоенные-пробелы":
                NameDoubleSpaces = Flag(value);
                break;
            case "имена-типов-наследуют":
                TypeNamesInherit = Flag(value);
                break;
            case "макс-длина-имени-типа":
                if (Int(value, out var maxType) && maxType > 0)
                {
                    TypeNameLength = maxType;
                }
                break;
            case "исключения-алфавита":
                AlphabetExceptions = SplitList(value);
                break;
            case "префиксы-кр":
                StructuralNamePrefixes = SplitList(value);
                break;
            case "префиксы-ар":
                ArchNamePrefixes = SplitList(value);
                break;
            case "сообщать-о-нераспознанных":
                ReportUnknownNames = Flag(value);
                break;
            case "дирекции-имени":
                NameDirections = SplitList(value);
                break;
            case "основы-имени":
                NameBases = SplitList(value);
                break;
            case "материалы-исключения":
                UnusedMaterialExceptions = SplitList(value);
                break;
            case "дубли-типов":
                // Index bounds the value to 0..2 before the cast, so 7 or abc becomes mode 0.
                DuplicateTypes = (DuplicateTypesMode)Index(value, 3);
                break;
            case "префиксы-без-проверки":
                UnusedParameterPrefixes = SplitList(value);
                break;
            case "фоп":
                // Paths go through SplitPaths, so a comma inside a folder name survives.
                SharedParameterFiles = SplitPaths(value);
                break;
            case "флекс-предел-ошибок":
                if (Int(value, out var stop) && stop > 0)
                {
                    FlexStopAfter = stop;
                }
                break;
            case "флекс-множитель-1":
                if (Num(value, out var m1) && m1 > 0)
                {
                    FlexMultiplier1 = m1;
                }
                break;
            case "флекс-множитель-2":
                if (Num(value, out var m2) && m2 > 0)
                {
                    FlexMultiplier2 = m2;
                }
                break;
            case "флекс-пропускать-формулы":
                FlexSkipFormula = Flag(value);
                break;
            case "глубина-вложенных":
                if (Int(value, out var depth) && depth > 0)
                {
                    NestedDepth = depth;
                }
                break;
            case "макс-вес-мб":
                if (Num(value, out var weight) && weight > 0)
                {
                    MaxFileSizeMb = weight;
                }
                break;
            case "предупреждения-ошибкой":
                // Bounded by Index like дубли-типов: anything outside 0..2 becomes 0.
                WarningsAsError = (WarningsAsError)Index(value, 3);
                break;
            case "глушить-предупреждения":
                MutedWarnings = SplitList(value);
                break;
            case "выключены":
                // Replaces the disabled list wholesale. IsEnabled compares these ids ignoring
                // case.
                DisabledChecks = SplitList(value);
                break;
        }
    }

    /// <summary>Пишет тот же файл, который и читает.</summary>
    public void Save()
    {
        // Failures are logged and rethrown, so the caller learns the file was not written. Current
        // is replaced only after a successful write.
        try
        {
            BrasanixPaths.Ensure(BrasanixPaths.Config);
            var builder = new StringBuilder();
            builder.AppendLine("# Настройки автотестера семейств Brasanix");
            builder.AppendLine("# Правится этим файлом или кнопкой «Настройки»");
            builder.AppendLine();
            builder.AppendLine("# Имена");
            // Each written key must match a case in Apply word for word, or the value will not
            // load back.
            builder.AppendLine("макс-длина-имени = " + MaxNameLength);
            builder.AppendLine("запрещённые-символы = " + ForbiddenChars);
            builder.AppendLine("пробелы-по-краям = " + Flag(NameEdgeSpaces));
            builder.AppendLine("сдвоенные-пробелы = " + Flag(NameDoubleSpaces));
            builder.AppendLine("имена-типов-наследуют = " + Flag(TypeNamesInherit));
            builder.AppendLine("макс-длина-имени-типа = " + TypeNameLength);
            builder.AppendLine("исключения-алфавита = " + string.Join(", ", AlphabetExceptions));
            builder.AppendLine();
            builder.AppendLine("# Шаблон имени: КР «264_Имя (ОбщМод_Стена)», АР/АИ «Витраж_ПИК-СЭМ_1Эт»");
            builder.AppendLine("префиксы-кр = " + string.Join(", ", StructuralNamePrefixes));
            builder.AppendLine("префиксы-ар = " + string.Join(", ", ArchNamePrefixes));
            builder.AppendLine("дирекции-имени = " + string.Join(", ", NameDirections));
            builder.AppendLine("сообщать-о-нераспознанных = " + Flag(ReportUnknownNames));
            builder.AppendLine("основы-имени = " + string.Join(", ", NameBases));
            builder.AppendLine();
            builder.AppendLine("# Геометрия. Материалы из шаблонов Revit: их никто не создавал и удалить их нельзя");
            builder.AppendLine("материалы-исключения = " + string.Join(", ", UnusedMaterialExceptions));
            builder.AppendLine();
            builder.AppendLine("# Типы: 0 по всем параметрам, 1 только по размерным, 2 кроме текстовых");
            // Enums are written as integers so that Index can read them back.
            builder.AppendLine("дубли-типов = " + (int)DuplicateTypes);
            builder.AppendLine();
            builder.AppendLine("# Параметры");
            builder.AppendLine("префиксы-без-проверки = " + string.Join(", ", UnusedParameterPrefixes));
            builder.AppendLine("# Файлы общих параметров, свой на дисциплину. "
                + "Разделитель — точка с запятой: запятая в пути законна");
            // Joined with semicolons to match SplitPaths, which splits on nothing else.
            builder.AppendLine("фоп = " + string.Join("; ", SharedParameterFiles));
            builder.AppendLine();
            builder.AppendLine("# Флекс");
            builder.AppendLine("флекс-предел-ошибок = " + FlexStopAfter);
            builder.AppendLine("флекс-множитель-1 = " + Num(FlexMultiplier1));
            builder.AppendLine("флекс-множитель-2 = " + Num(FlexMultiplier2));
            builder.AppendLine("флекс-пропускать-формулы = " + Flag(FlexSkipFormula));
            builder.AppendLine();
            builder.AppendLine("# Вложенные семейства");
            builder.AppendLine("глубина-вложенных = " + NestedDepth);
            builder.AppendLine();
            builder.AppendLine("# Файл и предупреждения: 0 Error и выше, 1 только неустранимые, 2 ничего");
            builder.AppendLine("макс-вес-мб = " + Num(MaxFileSizeMb));
            builder.AppendLine("предупреждения-ошибкой = " + (int)WarningsAsError);
            builder.AppendLine("глушить-предупреждения = " + string.Join(", ", MutedWarnings));
            builder.AppendLine();
            builder.AppendLine("# Выключенные проверки");
            builder.AppendLine("выключены = " + string.Join(", ", DisabledChecks));
            // The override section is written only when overrides exist.
            if (SeverityOverrides.Count > 0)
            {
                builder.AppendLine();
                builder.AppendLine("# Важность, назначенная вручную");
                // Ordinal key order keeps the file stable from one save to the next.
                foreach (var pair in SeverityOverrides.OrderBy(p => p.Key, StringComparer.Ordinal))
                {
                    // ParseSeverity reads the value back by its leading letters only: Ошибк, Замеч
                    // or К свед.
                    builder.AppendLine($"важность-{pair.Key} = {CheckReport.Label(pair.Value)}");
                }
            }
            // Written with a UTF-8 byte-order mark so text editors detect the encoding. Load reads
            // the file back as UTF-8.
            File.WriteAllText(FilePath, builder.ToString(), new UTF8Encoding(true));
            // Makes this instance Current, so later runs use the saved values without reloading.
            _current = this;
            BrasanixLog.Write("audit: настройки сохранены — " + FilePath);
        }
        catch (Exception exception)
        {
            BrasanixLog.Write("audit: настройки не сохранились", exception);
            throw;
        }
    }

    /// <summary>Копия для редактора.</summary>
    public AuditSettings Clone()
    {
        // Every list and the dictionary are copied, so editing the clone leaves Current untouched
        // until Save. The override copy keeps the case-insensitive comparer.
        return new AuditSettings
        {
            MaxNameLength = MaxNameLength,
            ForbiddenChars = ForbiddenChars,
            NameEdgeSpaces = NameEdgeSpaces,
            NameDoubleSpaces = NameDoubleSpaces,
            TypeNamesInherit = TypeNamesInherit,
            TypeNameLength = TypeNameLength,
            AlphabetExceptions = new List<string>(AlphabetExceptions),
            StructuralNamePrefixes = new List<string>(StructuralNamePrefixes),
            ArchNamePrefixes = new List<string>(ArchNamePrefixes),
            NameDirections = new List<string>(NameDirections),
            ReportUnknownNames = ReportUnknownNames,
            NameBases = new List<string>(NameBases),
            UnusedMaterialExceptions = new List<string>(UnusedMaterialExceptions),
            DuplicateTypes = DuplicateTypes,
            UnusedParameterPrefixes = new List<string>(UnusedParameterPrefixes),
            SharedParameterFiles = new List<string>(SharedParameterFiles),
            NestedDepth = NestedDepth,
            FlexStopAfter = FlexStopAfter,
            FlexMultiplier1 = FlexMultiplier1,
            FlexMultiplier2 = FlexMultiplier2,
            FlexSkipFormula = FlexSkipFormula,
            MaxFileSizeMb = MaxFileSizeMb,
            WarningsAsError = WarningsAsError,
            MutedWarnings = new List<string>(MutedWarnings),
            DisabledChecks = new List<string>(DisabledChecks),
            SeverityOverrides = new(SeverityOverrides, StringComparer.OrdinalIgnoreCase),
        };
    }

    /// <summary>
    /// Invariant culture with integer style only, so 1.5 or 1 000 fail to parse and the setting
    /// keeps its value.
    /// </summary>
    private static bool Int(string value, out int result)
        => int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out result);

    /// <summary>С точкой и с запятой, и русская клавиатура набирает запятую.</summary>
    private static bool Num(string value, out double result)
        => double.TryParse(value.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out result);

    /// <summary>
    /// At most three decimals with a dot: 0.5 gives 0.5, 2 gives 2, and 1.23456 gives 1.235.
    /// </summary>
    private static string Num(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// Only да or true in any case, or exactly 1, mean on. нет, 0, an empty value or any typo mean
    /// off.
    /// </summary>
    private static bool Flag(string value)
        => value.Equals("да", StringComparison.OrdinalIgnoreCase)
        || value.Equals("true", StringComparison.OrdinalIgnoreCase)
        || value == "1";

    /// <summary>
    /// Writes да or нет, which Flag(string) reads back.
    /// </summary>
    private static string Flag(bool value) => value ? "да" : "нет";

    /// <summary>
    /// Returns 0 for anything that is not an integer from 0 to count-1. With count 3, the value 2
    /// stays 2, while 3, -1 or abc become 0.
    /// </summary>
    private static int Index(string value, int count)
    {
        if (!Int(value, out var number) || number < 0 || number >= count)
        {
            return 0;
        }
        return number;
    }

    /// <summary>
    /// Matches by prefix ignoring case, so Ошибка and ошибки both give Error. Any other word
    /// returns null, and Apply then drops the line.
    /// </summary>
    private static Severity? ParseSeverity(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return null;
        }
        if (value.StartsWith("Ошибк", StringComparison.OrdinalIgnoreCase))
        {
            return Severity.Error;
        }
        if (value.StartsWith("Замеч", StringComparison.OrdinalIgnoreCase))
        {
            return Severity.Warning;
        }
        if (value.StartsWith("К свед", StringComparison.OrdinalIgnoreCase))
        {
            return Severity.Info;
        }
        return null;
    }

    /// <summary>
    /// Splits on both commas and semicolons and drops blank pieces: " EI ,, RAL; " gives EI and
    /// RAL.
    /// </summary>
    private static List<string> SplitList(string value)
        => value.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(s => s.Trim())
            .Where(s => s.Length > 0)
            .ToList();

    /// <summary>Пути: запятая в пути законна, поэтому список разделён только точкой с запятой.</summary>
    private static List<string> SplitPaths(string value)
        => value.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(s => s.Trim())
            .Where(s => s.Length > 0)
            .ToList();
}
