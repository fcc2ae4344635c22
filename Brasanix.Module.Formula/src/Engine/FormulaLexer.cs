/*
 * Splits formula text into tokens that keep their kind, their text as typed and their start
 * offset, without checking that the formula is valid. ScanCore walks the string once and tries, in
 * turn: whitespace, a bracketed name, quoted text, a number with an optional unit suffix, brackets
 * and commas, operators, a bare parameter name and a plain word. If none of these fits, it falls
 * back to a one-character Unknown. Parameter names and unit suffixes come only from the family
 * snapshot. After the walk, FoldTableName merges an unquoted size_lookup table name into one Text
 * token, and Refs reuses Scan to list the parameters a formula uses.
 */
using System;
using System.Collections.Generic;

namespace Brasanix.Module.Formula.Engine;

/// <summary>
/// Разбор текста формулы на токены без компиляции.
/// </summary>
public static class FormulaLexer
{
    /// <summary>
    /// Сканирование текста; со снимком семейства результат кэшируется по тексту.
    /// </summary>
    public static List<Tok> Scan(string text, FamilySnapshot? snap)
    {
        // Null or empty text yields an empty list before any cache lookup.
        if (string.IsNullOrEmpty(text)) return new List<Tok>();
        // With a snapshot, the scan goes through snap.ScanCached with a delegate that runs
        // ScanCore on the same snapshot. Without one, ScanCore runs directly and sees no parameter
        // names or units.
        return snap == null ? ScanCore(text, null) : snap.ScanCached(text, t => ScanCore(t, snap));
    }

    private static List<Tok> ScanCore(string text, FamilySnapshot? snap)
    {
        var toks = new List<Tok>();

        // Без снимка имён параметров и единиц нет
        var byFirst = snap?.NamesByFirst ?? new Dictionary<char, List<string>>();
        // Both fall back to empty collections, so the unit loop and the bare-name lookup find
        // nothing when snap is null. This is what makes the later snap! dereferences hold.
        var suffixes = snap?.SuffixesByLength ?? new List<string>();

        int i = 0;
        while (i < text.Length)
        {
            char c = text[i];

            if (char.IsWhiteSpace(c))
            {
                int s = i;
                while (i < text.Length && char.IsWhiteSpace(text[i])) i++;
                toks.Add(new Tok { Kind = TokKind.Space, Text = text.Substring(s, i - s), Start = s });
                continue;
            }

            // A bracketed name runs to the first ']' after it, and the brackets stay in Text. It
            // becomes a Param carrying its info only if the snapshot finds the name, otherwise
            // Unknown. With no ']' at all, the '[' falls through and ends as a one-character
            // Unknown.
            if (c == '[')
            {
                int close = text.IndexOf(']', i + 1);
                if (close > i)
                {
                    string name = text.Substring(i + 1, close - i - 1);
                    var p = snap?.Find(name);
                    toks.Add(new Tok { Kind = p != null ? TokKind.Param : TokKind.Unknown,
                                       Text = text.Substring(i, close - i + 1), Start = i, Param = p });
                    i = close + 1;
                    continue;
                }
            }

            if (c == '"')
            {
                int close = text.IndexOf('"', i + 1);
                // An unclosed quote runs the Text token to the end of the string and ends the
                // scan; for example, "ab yields a single token of length 3.
                int end = close > i ? close + 1 : text.Length;
                toks.Add(new Tok { Kind = TokKind.Text, Text = text.Substring(i, end - i), Start = i });
                i = end;
                continue;
            }

            // Numbers are digit runs with an optional fraction. A leading sign is not part of them
            // and arrives as a separate Op token.
            if (char.IsDigit(c))
            {
                int s = i;
                while (i < text.Length && char.IsDigit(text[i])) i++;
                // Дробная часть, только если за ней цифра: иначе «1.» схватит точку
                if (i < text.Length && text[i] == '.' && i + 1 < text.Length && char.IsDigit(text[i + 1]))
                {
                    i++;
                    while (i < text.Length && char.IsDigit(text[i])) i++;
                }
                string num = text.Substring(s, i - s);
                // Invariant culture makes '.' the decimal separator under any system locale.
                double.TryParse(num, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var val);
                toks.Add(new Tok { Kind = TokKind.Number, Text = num, Start = s, Num = val });

                // Единица сразу за числом; через пробелы — только та, что начинается с буквы
                int u = i;
                while (u < text.Length && (text[u] == ' ' || text[u] == '\t')) u++;
                // The first suffix in list order that fits wins and breaks the loop. For "12 mm"
                // with "mm" listed, this gives Number 12, Space " ", Unit "mm". If none fits, i
                // stays right after the digits and the spaces are scanned as ordinary whitespace.
                for (int si = 0; si < suffixes.Count; si++)
                {
                    var suf = suffixes[si];
                    if (u + suf.Length > text.Length) continue;
                    if (u > i && !char.IsLetter(suf[0])) continue;
                    // Suffix text is compared case-insensitively, so "MM" matches a "mm" suffix.
                    if (string.Compare(text, u, suf, 0, suf.Length, System.StringComparison.OrdinalIgnoreCase) != 0)
                        continue;
                    int end = u + suf.Length;
                    // The suffix must end the word: a letter or underscore right after it rejects
                    // the match, so "5 mmx" gets no unit. A digit or operator after the suffix is
                    // allowed.
                    if (end < text.Length && (char.IsLetter(text[end]) || text[end] == '_')) continue;
                    // Пробелы между числом и единицей — отдельным токеном
                    if (u > i) toks.Add(new Tok { Kind = TokKind.Space, Text = text.Substring(i, u - i), Start = i });
                    // snap is non-null here because suffixes is empty without it.
                    var su = snap!.UnitSuffixes[suf];
                    toks.Add(new Tok { Kind = TokKind.Unit, Text = text.Substring(u, suf.Length), Start = u,
                                       UnitFactor = su.Factor, UnitDim = su.Dim });
                    i = end;
                    break;
                }
                continue;
            }

            if (c == '(') { toks.Add(new Tok { Kind = TokKind.Open,  Text = "(", Start = i }); i++; continue; }
            if (c == ')') { toks.Add(new Tok { Kind = TokKind.Close, Text = ")", Start = i }); i++; continue; }
            if (c == ',') { toks.Add(new Tok { Kind = TokKind.Comma, Text = ",", Start = i }); i++; continue; }

            // A two-character pair is kept whole only when it is a key of FakeOperators. So "a>=b"
            // gives one Op ">=", while "+-" or "=>" split into two single-character ops.
            if ("+-*/^<>=;%&|!".IndexOf(c) >= 0)
            {
                // Двухсимвольный оператор берётся целиком
                string pair = i + 1 < text.Length ? text.Substring(i, 2) : "";
                if (pair.Length == 2 && FormulaFacts.FakeOperators.ContainsKey(pair))
                {
                    toks.Add(new Tok { Kind = TokKind.Op, Text = pair, Start = i });
                    i += 2;
                }
                else
                {
                    toks.Add(new Tok { Kind = TokKind.Op, Text = c.ToString(), Start = i });
                    i++;
                }
                continue;
            }

            // Имена параметров без скобок: первое, что совпало целым словом
            string? best = null;
            // Bare names are tried before the word branch, so a parameter whose name equals a
            // function name is tagged Param, not Func. Characters with no entry in byFirst use the
            // shared Empty list.
            if (!byFirst.TryGetValue(c, out var candidates)) candidates = Empty;
            for (int r = 0; r < candidates.Count; r++)
            {
                var nm = candidates[r];
                if (nm.Length == 0 || i + nm.Length > text.Length) continue;
                // Comparison is ordinal and case-sensitive, unlike function names. A name may
                // contain spaces because it is matched as a literal string.
                if (string.CompareOrdinal(text, i, nm, 0, nm.Length) != 0) continue;
                int after = i + nm.Length;
                // Only the end is checked for a word boundary: "Width2" does not match a parameter
                // "Width".
                if (after < text.Length && IsWordChar(text[after])) continue;
                best = nm;
                break;
            }
            if (best != null)
            {
                // snap is non-null here because byFirst is empty without it.
                toks.Add(new Tok { Kind = TokKind.Param, Text = best, Start = i, Param = snap!.Find(best) });
                i += best.Length;
                continue;
            }

            // A word becomes Func only when FormulaFacts lists it. Anything else, including
            // replaceable names such as max, is Unknown.
            if (IsWordStart(c))
            {
                int s = i;
                while (i < text.Length && IsWordChar(text[i])) i++;
                string word = text.Substring(s, i - s);
                var kind = FormulaFacts.IsFunction(word) ? TokKind.Func : TokKind.Unknown;
                toks.Add(new Tok { Kind = kind, Text = word, Start = s });
                continue;
            }

            // Any other character, for example '.' in ".5", becomes a one-character Unknown, so
            // the scan always advances.
            toks.Add(new Tok { Kind = TokKind.Unknown, Text = c.ToString(), Start = i });
            i++;
        }

        // Folding runs on the finished list because finding the end of the first argument needs
        // the brackets and commas already tokenised.
        FoldTableName(toks, text);
        return toks;
    }

    /// <summary>
    /// Таблицу выбора Revit принимает именем без кавычек — «size_lookup(Балка - размеры, …)».
    /// Если первый аргумент — голое имя, его токены сворачиваются в один текстовый.
    /// </summary>
    private static void FoldTableName(List<Tok> toks, string text)
    {
        for (int f = 0; f < toks.Count; f++)
        {
            // Only Func tokens named size_lookup, in any letter case, are folded; spaces before
            // '(' are allowed.
            if (toks[f].Kind != TokKind.Func || !string.Equals(toks[f].Text, SizeLookupHints.Name,
                System.StringComparison.OrdinalIgnoreCase)) continue;
            int open = NextReal(toks, f + 1);
            if (open < 0 || toks[open].Kind != TokKind.Open) continue;

            // Конец первого аргумента: запятая или закрывающая скобка на верхнем уровне
            int depth = 0, end = toks.Count;
            // depth counts nested '(' inside the first argument. With no top-level comma or ')',
            // end stays at toks.Count, so the argument runs to the end of the list.
            for (int j = open + 1; j < toks.Count; j++)
            {
                var k = toks[j].Kind;
                if (k == TokKind.Open) depth++;
                else if (k == TokKind.Close)
                {
                    if (depth == 0) { end = j; break; }
                    depth--;
                }
                else if (k == TokKind.Comma && depth == 0) { end = j; break; }
            }

            // An empty first argument, as in "size_lookup( ,", leaves first at or past end, so
            // nothing is folded.
            int first = NextReal(toks, open + 1);
            if (first < 0 || first >= end) continue;
            int last = end - 1;
            while (last > first && toks[last].Kind == TokKind.Space) last--;
            if (!Bare(toks, first, last)) continue;

            // The name is cut from the source by character offsets, keeping inner spaces as typed.
            // For example, "Балка - размеры" (Unknown, Space, Op '-', Space, Unknown) becomes one
            // Text token.
            int from = toks[first].Start, to = toks[last].Start + toks[last].Length;
            if (to <= from || to > text.Length) continue;
            string name = text.Substring(from, to - from);
            // The argument's tokens, trailing spaces included, are replaced by the one Text token.
            // f moves to it so the outer loop resumes right after.
            toks.RemoveRange(first, end - first);
            toks.Insert(first, new Tok { Kind = TokKind.Text, Text = name, Start = from });
            f = first;
        }
    }

    /// <summary>
    /// Голое имя: одни неизвестные слова, возможны пробелы, числа и дефисы. Скобка или другой
    /// оператор означает, что это не имя, а выражение.
    /// </summary>
    private static bool Bare(List<Tok> toks, int first, int last)
    {
        // At least one Unknown word is required, so "12 - 3" stays an expression. Param, quoted
        // Text and any operator other than '-' also stop folding.
        bool name = false;
        for (int k = first; k <= last; k++)
        {
            var kind = toks[k].Kind;
            if (kind == TokKind.Unknown) { name = true; continue; }
            if (kind == TokKind.Space || kind == TokKind.Number) continue;
            if (kind == TokKind.Op && toks[k].Text == "-") continue;
            return false;
        }
        return name;
    }

    /// <summary>
    /// Returns the index of the first non-Space token at or after from, or -1 when only spaces
    /// remain.
    /// </summary>
    private static int NextReal(List<Tok> toks, int from)
    {
        for (int k = from; k < toks.Count; k++)
            if (toks[k].Kind != TokKind.Space) return k;
        return -1;
    }

    /// <summary>
    /// Имена параметров, встречающиеся в формуле, без повторов.
    /// </summary>
    public static List<string> Refs(string formula, FamilySnapshot? snap)
    {
        var list = new List<string>();
        // Names are kept in order of first appearance and deduplicated by exact string equality.
        // Unknown bracket tokens carry no Param and are skipped.
        foreach (var t in Scan(formula, snap))
            if (t.Kind == TokKind.Param && t.Param != null && !list.Contains(t.Param.Name))
                list.Add(t.Param.Name);
        return list;
    }

    private static bool IsWordStart(char c) => char.IsLetter(c) || c == '_';
    private static bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c == '_';
    /// <summary>
    /// A shared empty candidate list, so characters no parameter starts with need no allocation.
    /// </summary>
    private static readonly List<string> Empty = new();
}
