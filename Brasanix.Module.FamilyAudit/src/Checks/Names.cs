using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Brasanix.Core;
using Brasanix.Module.FamilyAudit.Audit;

namespace Brasanix.Module.FamilyAudit.Checks;

/// <summary>
/// Правила переименования, которые проверки имён кладут в находку ключом <c>rename-rule</c>,
/// и их применение к имени. Правило — строка: «trim», «single-spaces» или «replace:было=стало»
/// (слово целиком: было — слово из букв и цифр, без «=»).
/// </summary>
public static class Names
{
    public const string RuleKey = "rename-rule";
    public const string CleanKey = "clean-name";
    public const string TypeKey = "type";

    /// <summary>Убрать пробелы по краям.</summary>
    public const string Trim = "trim";

    /// <summary>Сдвоенные пробелы — в один.</summary>
    public const string SingleSpaces = "single-spaces";

    /// <summary>Заменить слово целиком: «replace:ЕI30=EI30».</summary>
    public const string Replace = "replace:";

    public static string ReplaceRule(string from, string to) => Replace + from + "=" + to;

    /// <summary>
    /// Все правила сразу, в одном порядке, как бы они ни шли в списке: сначала замены слов,
    /// потом пробелы внутри, потом по краям. Повтор правила ничего не меняет; незнакомое пропускается.
    /// </summary>
    public static string ApplyRules(string name, List<string> rules)
    {
        if (string.IsNullOrEmpty(name) || rules == null || rules.Count == 0)
        {
            return name;
        }
        string result = name;
        foreach (string rule in rules.Where(r => r != null && r.StartsWith(Replace)).Distinct())
        {
            string pair = rule.Substring(Replace.Length);
            int eq = pair.IndexOf('=');
            if (eq <= 0)
            {
                continue;
            }
            // Только слово целиком: «ЕI» не трогает «ЕI30».
            result = Regex.Replace(result,
                @"(?<![\p{L}\p{Nd}])" + Regex.Escape(pair.Substring(0, eq)) + @"(?![\p{L}\p{Nd}])",
                pair.Substring(eq + 1).Replace("$", "$$"));
        }
        if (rules.Contains(SingleSpaces))
        {
            result = Regex.Replace(result, " {2,}", " ");
        }
        if (rules.Contains(Trim))
        {
            result = result.Trim();
        }
        return result;
    }

    /// <summary>Имя проверяемого семейства: из контекста, иначе заголовок документа, без «.rfa».</summary>
    internal static string FamilyNameOf(CheckContext ctx)
    {
        string name = ctx.FamilyName ?? RevitHelpers.SafeTitle(ctx.Document);
        return name != null && name.EndsWith(".rfa", StringComparison.OrdinalIgnoreCase)
            ? name.Substring(0, name.Length - 4)
            : name;
    }

    /// <summary>
    /// Готовое имя семейства по всем правилам сразу — пробелы и буквы-двойники: одно и то же у
    /// проверки имени и проверки алфавитов, чтобы в буфер легла одна строка.
    /// </summary>
    internal static string CleanFamilyName(string name, AuditSettings s)
        => ApplyRules(name, Problems(name, int.MaxValue, null, s).Where(p => p.Rule != null).Select(p => p.Rule)
            .Concat(MixedWords(name, s).Where(w => w.Fixed != null).Select(w => ReplaceRule(w.Word, w.Fixed))).ToList());

    /// <summary>Данные находки по типу — то, что читают RenameTypesFix и строка находки.</summary>
    internal static IDictionary<string, string> TypeData(string type, string rule, string clean)
        => new Dictionary<string, string> { [TypeKey] = type, [RuleKey] = rule, [CleanKey] = clean };

    /// <summary>
    /// Нарушения общих правил имени: длина, запрещённые символы (null — не сверять), пробелы по
    /// краям и сдвоенные. У пробелов есть правило починки, у длины и символов — нет: как
    /// сократить имя и чем заменить символ, решает автор.
    /// </summary>
    internal static List<(string Message, string Details, string Rule)> Problems(string name, int maxLength,
        string forbidden, AuditSettings s)
    {
        var result = new List<(string, string, string)>();
        if (name.Length > maxLength)
        {
            result.Add(($"Имя длиннее {maxLength} знаков: {name.Length}",
                "Длинное имя обрезается в списках и спецификациях. Порог — в настройках.", null));
        }
        string bad = new string((forbidden ?? string.Empty).Where(c => name.IndexOf(c) >= 0).Distinct().ToArray());
        if (bad.Length > 0)
        {
            result.Add(($"Запрещённые символы в имени: {string.Join(" ", bad.ToCharArray())}",
                "С такими символами имя не годится для файла и ломает поиск. Набор — в настройках.", null));
        }
        if (s.NameEdgeSpaces && name != name.Trim())
        {
            result.Add(("Пробелы в начале или в конце имени",
                "Снаружи их не видно, а поиск и сортировка спотыкаются.", Trim));
        }
        if (s.NameDoubleSpaces && name.Contains("  "))
        {
            result.Add(("Сдвоенные пробелы в имени",
                "Два пробела подряд на глаз не отличить от одного, а для поиска это разные имена.", SingleSpaces));
        }
        return result;
    }

    // Буквы-двойники: кириллица ↔ латиница. В кириллицу — только те, у которых есть русская пара;
    // украинские и сербские І Ј Ѕ идут только в латиницу.
    private const string RussianTwins = "АВЕКМНОРСТХаеорсух";
    private const string LatinOfRussian = "ABEKMHOPCTXaeopcyx";
    private const string OtherTwins = "ІЈЅіјѕ";
    private const string LatinOfOther = "IJSijs";

    internal static bool IsCyrillic(char c) => c >= '\u0400' && c <= '\u04FF';
    internal static bool IsLatin(char c) => (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z');

    internal static string ToLatin(string word) => Swap(word, RussianTwins + OtherTwins, LatinOfRussian + LatinOfOther);
    internal static string ToCyrillic(string word) => Swap(word, LatinOfRussian, RussianTwins);

    private static string Swap(string word, string from, string to)
        => new string(word.Select(c => from.IndexOf(c) is int i && i >= 0 ? to[i] : c).ToArray());

    /// <summary>
    /// Слова (буквы и цифры подряд), где есть и латиница, и кириллица. Исправление — в алфавит
    /// большинства букв слова (поровну — в латиницу); если у буквы нет двойника, исправления нет (null).
    /// Слово из исключений пропускается — и как написано, и в латинском виде: «ЕI30» подходит под «EI».
    /// </summary>
    internal static List<(string Word, string Fixed)> MixedWords(string name, AuditSettings s)
    {
        var result = new List<(string, string)>();
        foreach (Match m in Regex.Matches(name, @"[\p{L}\p{Nd}]+"))
        {
            string word = m.Value;
            int cyrillic = word.Count(IsCyrillic);
            int latin = word.Count(IsLatin);
            if (cyrillic == 0 || latin == 0) continue;
            if (s.IsAlphabetException(word) || s.IsAlphabetException(ToLatin(word))) continue;
            string fixedWord = latin >= cyrillic ? ToLatin(word) : ToCyrillic(word);
            bool still = fixedWord.Any(IsCyrillic) && fixedWord.Any(IsLatin);
            result.Add((word, still ? null : fixedWord));
        }
        return result;
    }
}
