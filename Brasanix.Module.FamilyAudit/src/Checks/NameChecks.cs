using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Brasanix.Core;
using Brasanix.Module.FamilyAudit.Audit;

namespace Brasanix.Module.FamilyAudit.Checks;

/// <summary>
/// Имя семейства: длина, запрещённые символы, пробелы. Готовое имя — в буфер обмена
/// (fam.fix.copy-name): переименовать файл изнутри Revit нельзя.
/// </summary>
[BrasanixCheck("fam.name.family", "Имя семейства",
    Scope = CheckScope.FamilyDocument,
    Severity = Severity.Warning,
    Group = "Имена",
    Description = "Длина имени, запрещённые символы, пробелы по краям и сдвоенные",
    Fix = "fam.fix.copy-name", Order = 10)]
public class FamilyNameCheck : IBrasanixCheck
{
    public void Run(CheckContext ctx)
    {
        var s = AuditSettings.Current;
        string name = Names.FamilyNameOf(ctx);
        if (string.IsNullOrEmpty(name)) return;

        var problems = Names.Problems(name, s.MaxNameLength, s.ForbiddenChars, s);
        // Одно готовое имя на все правила, и алфавитов тоже: в буфер ляжет одна строка, а не по строке на находку.
        string clean = Names.CleanFamilyName(name, s);
        foreach (var p in problems)
        {
            // Без правила чинить нечем: пустое исправление перекрывает то, что в атрибуте.
            ctx.Report(p.Message, p.Details, fix: p.Rule == null ? string.Empty : null,
                data: p.Rule == null ? null : CheckContext.With(Names.CleanKey, clean));
        }
    }
}

/// <summary>
/// Имена типов: те же правила, что у имени семейства, а длина — своя, если так в настройках.
/// Пробелы правит fam.fix.rename-types.
/// </summary>
[BrasanixCheck("fam.name.types", "Имена типов",
    Scope = CheckScope.FamilyDocument,
    Severity = Severity.Warning,
    Group = "Имена",
    Description = "Длина имён типов, запрещённые символы, пробелы по краям и сдвоенные",
    Fix = "fam.fix.rename-types", Order = 20)]
public class TypeNamesCheck : IBrasanixCheck
{
    public void Run(CheckContext ctx)
    {
        var s = AuditSettings.Current;
        // Символы сверяются, только когда типы наследуют правила семейства: своего набора у типов нет.
        string forbidden = s.TypeNamesInherit ? s.ForbiddenChars : null;
        foreach (var type in BrasanixFamilyRead.Types(ctx.Document.FamilyManager))
        {
            var problems = Names.Problems(type.Name, s.EffectiveTypeNameLength, forbidden, s);
            string clean = Names.ApplyRules(type.Name, problems.Where(p => p.Rule != null).Select(p => p.Rule).ToList());
            foreach (var p in problems)
            {
                ctx.ReportObject(type.Name, p.Message, p.Details, fix: p.Rule == null ? string.Empty : null,
                    data: p.Rule == null ? null : Names.TypeData(type.Name, p.Rule, clean));
            }
        }
    }
}

/// <summary>
/// Шаблон имени: КР «264_Имя (ОбщМод_Стена)» — номер из списка и основа в скобках;
/// АР/АИ «Витраж_ПИК-СЭМ_1Эт» — узнаётся по префиксу, ловится приклеенная дирекция «ОкноРен_».
/// </summary>
[BrasanixCheck("fam.name.template", "Шаблон имени",
    Scope = CheckScope.FamilyDocument,
    Severity = Severity.Warning,
    Group = "Имена",
    Description = "Имя по шаблону КР «264_Имя (ОбщМод_Стена)» или АР/АИ «Витраж_ПИК-СЭМ_1Эт»",
    Order = 30)]
public class NameTemplateCheck : IBrasanixCheck
{
    /// <summary>Номер, имя, в скобках код и основа через «_».</summary>
    private static readonly Regex Structural = new Regex(@"^(\d{3})_\S.* \(([^()_]+)_([^()]+)\)$");

    public void Run(CheckContext ctx)
    {
        var s = AuditSettings.Current;
        string name = Names.FamilyNameOf(ctx);
        if (string.IsNullOrEmpty(name)) return;

        switch (KindOf(name, s, out string glued))
        {
            case NamingKind.Structural:
                string number = name.Substring(0, 3);
                // Пустой список — номер не сверяется, проверяется только форма имени.
                if (s.StructuralNamePrefixes.Count > 0 && !s.StructuralNamePrefixes.Contains(number))
                {
                    ctx.Report($"Номера «{number}» нет среди префиксов КР",
                        "Номер берётся из правил нейминга КР. Список — в настройках.");
                }
                Match m = Structural.Match(name);
                if (!m.Success)
                {
                    ctx.Report("Имя КР не по шаблону «264_Имя (Код_Основа)»",
                        "После номера — «_» и имя, в конце в скобках код категории и основа через «_».");
                }
                else if (s.NameBases.Count > 0 && !s.NameBases.Contains(m.Groups[3].Value))
                {
                    ctx.Report($"Основы «{m.Groups[3].Value}» нет в списке",
                        "Вторая половина хвоста в скобках берётся из списка основ в настройках.");
                }
                break;
            case NamingKind.Architectural:
                if (glued != null)
                {
                    ctx.Report($"Дирекция приклеена к префиксу: «{glued}»",
                        "Дирекция — отдельная часть имени: «Окно_Рен_…», а не «ОкноРен_…».");
                }
                break;
            default:
                if (s.ReportUnknownNames)
                {
                    ctx.Report("Имя не проверял: ни шаблон КР, ни АР/АИ",
                        "Не начинается ни с трёх цифр, ни с префикса АР/АИ из настроек. Чужие библиотечные семейства так и выглядят.",
                        Severity.Info);
                }
                break;
        }
    }

    /// <summary>
    /// КР — три цифры в начале; АР/АИ — префикс из списка, за ним «_» или приклеенная дирекция
    /// (её и отдаёт <paramref name="glued"/>); иначе шаблон не распознан.
    /// </summary>
    internal static NamingKind KindOf(string name, AuditSettings s, out string glued)
    {
        glued = null;
        if (Regex.IsMatch(name, @"^\d{3}(\D|$)")) return NamingKind.Structural;
        foreach (string prefix in s.ArchNamePrefixes.Where(p => !string.IsNullOrEmpty(p) && name.StartsWith(p, StringComparison.Ordinal)))
        {
            if (name.Length > prefix.Length && name[prefix.Length] == '_') return NamingKind.Architectural;
            string rest = name.Substring(prefix.Length);
            string direction = s.NameDirections.FirstOrDefault(d => !string.IsNullOrEmpty(d)
                && rest.StartsWith(d, StringComparison.Ordinal) && (rest.Length == d.Length || rest[d.Length] == '_'));
            if (direction != null)
            {
                glued = prefix + direction + (rest.Length > direction.Length ? "_" : string.Empty);
                return NamingKind.Architectural;
            }
        }
        return NamingKind.Unknown;
    }
}

/// <summary>
/// Латиница и кириллица в одном слове: «Cтандарт» с латинской C не найдётся поиском по
/// «Стандарт». Слова из исключений пропускаются. Имя семейства правит fam.fix.copy-name,
/// имена типов — fam.fix.rename-types.
/// </summary>
[BrasanixCheck("fam.name.mixed-alphabet", "Смешение алфавитов",
    Scope = CheckScope.FamilyDocument,
    Severity = Severity.Warning,
    Group = "Имена",
    Description = "Латинские и кириллические буквы-двойники в одном слове имени семейства или типа",
    Fix = "fam.fix.rename-types", Order = 35)]
public class MixedAlphabetCheck : IBrasanixCheck
{
    public void Run(CheckContext ctx)
    {
        var s = AuditSettings.Current;
        string name = Names.FamilyNameOf(ctx);
        if (!string.IsNullOrEmpty(name))
        {
            var words = Names.MixedWords(name, s);
            string clean = Names.CleanFamilyName(name, s);
            foreach (var w in words)
            {
                ctx.Report(Message(w.Word), Details(w.Word, w.Fixed),
                    fix: w.Fixed == null ? string.Empty : "fam.fix.copy-name",
                    data: w.Fixed == null ? null : CheckContext.With(Names.CleanKey, clean));
            }
        }

        foreach (var type in BrasanixFamilyRead.Types(ctx.Document.FamilyManager))
        {
            var words = Names.MixedWords(type.Name, s);
            var rules = words.Where(w => w.Fixed != null).Select(w => Names.ReplaceRule(w.Word, w.Fixed)).ToList();
            string clean = Names.ApplyRules(type.Name, rules);
            foreach (var w in words)
            {
                ctx.ReportObject(type.Name, Message(w.Word), Details(w.Word, w.Fixed),
                    fix: w.Fixed == null ? string.Empty : null,
                    data: w.Fixed == null ? null : Names.TypeData(type.Name, Names.ReplaceRule(w.Word, w.Fixed), clean));
            }
        }
    }

    private static string Message(string word) => $"Латиница и кириллица в одном слове: «{word}»";

    private static string Details(string word, string fixedWord)
    {
        string letters = string.Join(", ", word.Where(Names.IsLatin).Distinct().Select(c => $"«{c}» U+{(int)c:X4} латиница")
            .Concat(word.Where(Names.IsCyrillic).Distinct().Select(c => $"«{c}» U+{(int)c:X4} кириллица")));
        return fixedWord == null
            ? $"{letters}. Двойника у части букв нет — поправить руками."
            : $"{letters}. Верно: «{fixedWord}».";
    }
}
