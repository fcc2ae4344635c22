using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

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
}
