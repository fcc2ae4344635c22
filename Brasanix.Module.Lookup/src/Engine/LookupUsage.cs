/*
 * Scans a family document's parameter formulas for size_lookup calls and reports which lookup
 * table each call reads. Read first asks Values for every text parameter's distinct non-blank
 * values across named family types. It then parses each formula that mentions the call:
 * FirstArguments finds every call and Argument cuts out its first argument. A quoted argument
 * names the table directly. Otherwise Bare strips brackets and the name is resolved through the
 * value map, giving one reference per value. Any exception is logged, and whatever was collected
 * until then is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Brasanix.Module.Lookup.Engine;

/// <summary>
/// Где семейство уже пользуется таблицей — чтобы вкладка сказала это сразу,
/// а не через два месяца, когда поменяется ключ.
///
/// Читаем только формулы параметров: если таблицу не спросит ни одна формула,
/// отвечать «где используется» нечего.
/// </summary>
public static class LookupUsage
{
    /// <summary>
    /// Matched case-insensitively, both as a quick filter and when locating each call.
    /// </summary>
    private const string Call = "size_lookup";

    /// <summary>
    /// Returns an empty list for a null or non-family document. Failures inside the scan are
    /// logged, not rethrown.
    /// </summary>
    public static List<UsageRef> Read(Document doc)
    {
        var found = new List<UsageRef>();
        if (doc == null || !doc.IsFamilyDocument)
            return found;

        try
        {
            var fm = doc.FamilyManager;
            // Built once before the loop, so every formula that reads a table name through a
            // parameter uses the same per-type values.
            var params_ = Values(fm);

            foreach (FamilyParameter p in fm.GetParameters())
            {
                string formula; string param;
                // A parameter whose formula or name cannot be read is skipped rather than ending
                // the whole scan.
                try { formula = p.Formula ?? ""; param = p.Definition.Name; } catch { continue; }
                // Cheap substring filter: formulas without the call never reach the parser.
                if (formula.IndexOf(Call, StringComparison.OrdinalIgnoreCase) < 0) continue;

                foreach (var arg in FirstArguments(formula))
                {
                    var literal = Literal(arg);
                    if (literal != null)
                        found.Add(new UsageRef { Param = param, Formula = formula, Table = literal,
                            Via = "имя строкой в формуле" });
                    else
                    {
                        var name = Bare(arg);
                        // An unknown parameter and a parameter with no non-blank value both yield
                        // one reference with an empty Table, so the use is still listed.
                        if (!params_.TryGetValue(name, out var got) || got.Count == 0)
                            found.Add(new UsageRef { Param = param, Formula = formula, Table = "",
                                Via = "через параметр «" + name + "» — значение не прочиталось" });
                        else foreach (var t in got)
                            found.Add(new UsageRef { Param = param, Formula = formula, Table = t,
                                Via = "через параметр «" + name + "»" });
                    }
                }
            }
        }
        catch (Exception ex) { Brasanix.Core.BrasanixLog.Write("lookup: разбор формул не удался: " + ex.Message); }

        return found;
    }

    /// <summary>Имя текстового параметра → его значения, по типам. Пустых значений не запоминаем.</summary>
    private static Dictionary<string, List<string>> Values(FamilyManager fm)
    {
        // Current-culture, case-insensitive keys, so a formula naming [table] finds a parameter
        // called Table.
        var map = new Dictionary<string, List<string>>(StringComparer.CurrentCultureIgnoreCase);
        var types = fm.Types.Cast<FamilyType>().Where(t => !string.IsNullOrEmpty(t.Name)).ToList();

        foreach (FamilyParameter p in fm.GetParameters())
        {
            // Only string parameters are mapped, so a formula that passes a numeric parameter
            // lands in Read's value-not-read branch.
            if (p.StorageType != StorageType.String) continue;
            string name;
            try { name = p.Definition.Name; } catch { continue; }

            var got = new List<string>();
            foreach (var t in types)
            {
                // Values repeated across types collapse: three types holding "pipes" and one
                // holding "valves" give ["pipes", "valves"].
                try { var s = t.AsString(p); if (!string.IsNullOrWhiteSpace(s) && !got.Contains(s)) got.Add(s); }
                catch { /* тип без этого параметра */ }
            }
            // A parameter with no values still gets an empty list, which Read treats like a
            // missing name.
            map[name] = got;
        }
        return map;
    }

    /// <summary>Первые аргументы всех вызовов функции в формуле.</summary>
    private static IEnumerable<string> FirstArguments(string formula)
    {
        int from = 0;
        while (true)
        {
            // после «size_lookup» пробел или перенос не мешают
            int at = formula.IndexOf(Call, from, StringComparison.OrdinalIgnoreCase);
            if (at < 0) yield break;
            // Takes the first '(' at or after the match, so spaces or line breaks before it are
            // allowed.
            int open = formula.IndexOf('(', at);
            if (open < 0) yield break;

            var first = Argument(formula, open + 1);
            // Blank first arguments are dropped. Trimming here lets Literal and Bare see the
            // quotes or brackets at the edges.
            if (!string.IsNullOrWhiteSpace(first)) yield return first.Trim();
            // Resuming just past the parenthesis lets a call nested inside the arguments be found
            // as well.
            from = open + 1;
        }
    }

    /// <summary>Аргумент до первой верхней запятой, с учётом строк, скобок и вложенных вызовов.</summary>
    private static string Argument(string formula, int from)
    {
        // depth counts open parentheses and brackets, so only a top-level comma or ')' ends the
        // argument.
        int depth = 0;
        bool quotes = false;
        for (int i = from; i < formula.Length; i++)
        {
            char ch = formula[i];
            // Inside a string literal everything up to the closing quote is ignored, so a comma or
            // parenthesis in a table name does not cut it.
            if (quotes) { if (ch == '"') quotes = false; continue; }
            switch (ch)
            {
                case '"': quotes = true; break;
                case '(': case '[': depth++; break;
                case ']': depth--; break;
                case ')':
                    if (depth == 0) return formula.Substring(from, i - from);
                    depth--; break;
                case ',':
                    // Trace for size_lookup(f(a, b), x): '(' raises depth to 1, the inner comma is
                    // skipped, ')' lowers depth to 0, and the next comma returns "f(a, b)".
                    if (depth == 0) return formula.Substring(from, i - from);
                    break;
            }
        }
        // An unclosed call yields the rest of the formula.
        return formula.Substring(from);
    }

    /// <summary>
    /// Returns the text inside outer quotes ("pipes" gives pipes). It returns null when the
    /// argument is not quoted, which tells Read to resolve the argument as a parameter.
    /// </summary>
    private static string Literal(string arg)
    {
        var t = (arg ?? "").Trim();
        return t.Length >= 2 && t[0] == '"' && t[t.Length - 1] == '"'
            ? t.Substring(1, t.Length - 2) : null;
    }

    private static string Bare(string arg)
    {
        var t = (arg ?? "").Trim();
        // [Table name] becomes Table name. An unbracketed name comes back trimmed as it is.
        if (t.Length >= 2 && t[0] == '[' && t[t.Length - 1] == ']') t = t.Substring(1, t.Length - 2);
        return t.Trim();
    }
}
