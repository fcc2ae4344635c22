using System.Collections.Generic;
using System.Linq;

namespace Brasanix.Module.Formula.Engine;

/// <summary>Где в формуле стоит курсор относительно size_lookup.</summary>
public sealed class LookupSpot
{
    /// <summary>Курсор внутри скобок size_lookup(…).</summary>
    public bool Inside;

    /// <summary>
    /// Номер аргумента под курсором: 0 — таблица, 1 — столбец, 2 — если не найдено,
    /// 3… — ключи.
    /// </summary>
    public int Arg;

    /// <summary>Первый аргумент как набран — по нему ищется таблица.</summary>
    public string Table = string.Empty;

    /// <summary>Второй аргумент как набран, кавычки сняты.</summary>
    public string Column = string.Empty;

    /// <summary>Позиция «(» после size_lookup.</summary>
    public int Open;
}

/// <summary>
/// Кусок схемы аргументов; Current — аргумент под курсором.
/// </summary>
public sealed class SchemaPart
{
    public string Text = string.Empty;
    public bool Current;
}

/// <summary>
/// Подсказки очерёдности аргументов для size_lookup(таблица, столбец, если не найдено, ключ…).
/// </summary>
public static class SizeLookupHints
{
    public const string Name = "size_lookup";

    /// <summary>
    /// Где курсор относительно size_lookup. Ходим влево до открывающей скобки,
    /// пропуская закрытые скобочные пары и текст в кавычках.
    /// </summary>
    public static LookupSpot At(string text, int caret)
    {
        // The default spot has Inside false, and that is what every early return gives.
        var spot = new LookupSpot();
        if (string.IsNullOrEmpty(text)) return spot;
        // caret is clamped to 0..Length, so a stale caret from an edited text cannot go out of
        // range.
        caret = System.Math.Max(0, System.Math.Min(caret, text.Length));

        int depth = 0;
        int open = -1;
        int from = caret - 1;
        // An odd number of quotes before the caret means the caret is inside quoted text; the scan
        // starts left of its opening quote.
        if (text.Take(caret).Count(ch => ch == '"') % 2 == 1) from = text.LastIndexOf('"', caret - 1) - 1;
        for (int i = from; i >= 0; i--)
        {
            char c = text[i];
            // Walking left, a quote jumps to the matching opening quote; an unpaired quote runs i
            // below zero and the scan ends without an open bracket.
            if (c == '"')
            {
                // Текст в кавычках пропускается целиком
                i--;
                while (i >= 0 && text[i] != '"') i--;
                continue;
            }
            if (c == ')') depth++;
            else if (c == '(')
            {
                // A bracket that closes a pair to its right is skipped, so in "size_lookup(a,
                // if(b), |" the open bracket of if is passed over.
                if (depth > 0) { depth--; continue; }
                open = i;
                break;
            }
        }
        // No unmatched '(' to the left of the caret means the caret is outside any call.
        if (open < 0) return spot;

        // До скобки должно быть слово size_lookup — иначе это вызов другой функции
        var word = WordBefore(text, open);
        // Only the innermost unmatched bracket is checked, so a caret inside if(…) nested in
        // size_lookup is not treated as inside size_lookup.
        if (!string.Equals(word, Name, System.StringComparison.OrdinalIgnoreCase)) return spot;

        spot.Inside = true;
        spot.Open = open;
        // The argument number is the count of top-level commas before the caret: "size_lookup(T,
        // \"c\", |" gives 2.
        spot.Arg = Commas(text, open + 1, caret);

        // Аргументы от скобки до курсора
        var args = Split(text, open + 1, caret);
        if (args.Count > 0) spot.Table = args[0].Trim();
        // Only surrounding quotes are removed, so a column typed as "\"Width\"" becomes Width.
        if (args.Count > 1) spot.Column = args[1].Trim().Trim('"');
        return spot;
    }

    /// <summary>
    /// Схема аргументов size_lookup; ключи — имена столбцов таблицы сверх первого,
    /// без таблицы — «ключ 1».
    /// </summary>
    public static List<SchemaPart> Schema(LookupSpot? spot, SizeTable? table)
    {
        // The schema is built whether or not the caret is inside; outside it no part is marked
        // current.
        var parts = new List<SchemaPart> { Part("size_lookup(", false) };

        var cols = table == null
            ? new List<string> { "ключ 1" }
            : table.Values.Select(c => c.Name).ToList();
        // A table with only its first column still shows one placeholder key.
        if (cols.Count == 0) cols.Add("ключ 1");

        var fixedTail = new List<string> { "таблица", "\"столбец значений\"", "если не найдено" };
        var roles = new List<string>(fixedTail);
        roles.AddRange(cols);

        for (int i = 0; i < roles.Count; i++)
        {
            if (i > 0) parts.Add(Part(", ", false));
            // Arg counts from 0, matching the order of roles: table, column, value if not found,
            // then keys.
            bool current = spot != null && spot.Inside && spot.Arg == i;
            parts.Add(Part(roles[i], current));
        }
        parts.Add(Part(")", false));
        return parts;
    }

    /// <summary>Словесная подпись активного аргумента.</summary>
    public static string Title(int arg, SizeTable? table)
    {
        switch (arg)
        {
            case 0: return "Таблицы этого семейства";
            case 1: return "Столбец значений";
            case 2: return "Что вернуть, если строка не найдена";
        }
        // Keys are the columns after the first, following SizeTable.Values.
        var keys = table == null ? null : table.Values.ToList();
        int k = arg - 3;
        // Past the last key column only the number is shown, e.g. arg 7 on a two-key table gives
        // "ключ 5".
        string? name = keys != null && k < keys.Count ? keys[k].Name : null;
        return "ключ " + (k + 1) + (name == null ? "" : ": " + name);
    }

    private static SchemaPart Part(string text, bool current) => new() { Text = text, Current = current };

    /// <summary>Слово прямо перед позицией «(», если есть.</summary>
    private static string WordBefore(string text, int at)
    {
        int end = at;
        while (end > 0 && char.IsWhiteSpace(text[end - 1])) end--;
        int start = end;
        while (start > 0 && (char.IsLetterOrDigit(text[start - 1]) || text[start - 1] == '_')) start--;
        // Letters, digits and underscores only, so "x.size_lookup(" still yields size_lookup.
        return start < end ? text.Substring(start, end - start) : string.Empty;
    }

    private static int Commas(string text, int from, int to)
    {
        int depth = 0, n = 0;
        for (int i = from; i < to && i < text.Length; i++)
        {
            char c = text[i];
            // Quoted text is skipped, so a comma inside "a,b" is not counted.
            if (c == '"') { i++; while (i < to && i < text.Length && text[i] != '"') i++; continue; }
            if (c == '(') depth++;
            else if (c == ')') depth--;
            else if (c == ',' && depth == 0) n++;
        }
        return n;
    }

    private static List<string> Split(string text, int from, int to)
    {
        var parts = new List<string>();
        int depth = 0, start = from;
        for (int i = from; i < to && i < text.Length; i++)
        {
            char c = text[i];
            // Skipping quotes here uses the same rule as Commas, so the argument count and the
            // split stay in step.
            if (c == '"') { i++; while (i < to && i < text.Length && text[i] != '"') i++; continue; }
            if (c == '(') depth++;
            else if (c == ')') depth--;
            else if (c == ',' && depth == 0)
            {
                parts.Add(text.Substring(start, i - start));
                start = i + 1;
            }
        }
        // The last argument runs up to the caret, so when the caret is mid-argument only the typed
        // part is kept.
        if (start <= to && start < text.Length)
            parts.Add(text.Substring(start, System.Math.Min(to, text.Length) - start));
        return parts;
    }
}
