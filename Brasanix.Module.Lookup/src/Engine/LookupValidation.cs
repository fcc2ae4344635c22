/*
 * Checks one lookup table against rules that need no Revit API and returns the problems found,
 * each with a severity, a message, a readable location and optional row and column indexes. Check
 * runs the name, header and row checks in that order, and each appends to the same list. A missing
 * name, fewer than two columns or zero rows ends only its own check. Column 0 is the key column.
 * Its header is not checked, and its cells are checked for blanks and duplicates rather than
 * parsed. Only non-key numeric columns are parsed, through TryNumber, which uses the invariant
 * culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Brasanix.Core;

namespace Brasanix.Module.Lookup.Engine;

/// <summary>
/// Замечание о таблице: насколько оно фатально и где её искать глазами.
/// </summary>
public class Problem
{
    public Severity Sev;
    public string Text = "";
    /// <summary>
    /// Row and Col stay -1 when a problem is tied to the whole table or a header rather than to a
    /// cell.
    /// </summary>
    public int Row = -1;
    public int Col = -1;
    /// <summary>Для строки состояния: «строка 3 · площадь».</summary>
    public string Where = "";
}

/// <summary>
/// Правила без Revit — чтобы проверку можно было гонять на любой стадии.
/// </summary>
public static class LookupValidation
{
    /// <param name="allNames">Имена всех таблиц семейства, включая сами себя.</param>
    public static List<Problem> Check(LookupTable table, ICollection<string> allNames)
    {
        var found = new List<Problem>();
        // A null or deleted table yields no problems at all.
        if (table == null || table.Deleted) return found;

        CheckName(table, allNames, found);
        CheckColumns(table, found);
        CheckRows(table, found);
        return found;
    }

    private static void CheckName(LookupTable table, ICollection<string> allNames, List<Problem> found)
    {
        if (string.IsNullOrWhiteSpace(table.Name))
        {
            // Returning here skips the invalid-character and duplicate checks, which would be
            // meaningless without a name.
            Add(found, Severity.Error, "У таблицы нет имени — Revit заводит её по имени файла", "таблица");
            return;
        }

        // Each offending character is listed once, however often it occurs.
        var bad = table.Name.Where(c => Path.GetInvalidFileNameChars().Contains(c)).Distinct().ToList();
        if (bad.Count > 0)
            Add(found, Severity.Error, "В имени недопустимые символы (" +
                string.Join(" ", bad) + ") — таблица уходит в Revit файлом, и файловая система такое имя не примет",
                "таблица");

        // allNames includes the table itself, so a count above one means another table shares the
        // name, ignoring case. A null collection skips this check.
        if (allNames != null && allNames.Count(n =>
                string.Equals(n, table.Name, StringComparison.OrdinalIgnoreCase)) > 1)
            Add(found, Severity.Error, "В семействе уже есть таблица с таким именем", "таблица");
    }

    private static void CheckColumns(LookupTable table, List<Problem> found)
    {
        // With fewer than two columns the per-header checks are skipped.
        if (table.Columns.Count < 2)
        {
            Add(found, Severity.Error, "Нужен ключевой столбец и хотя бы один со значениями", "таблица");
            return;
        }

        for (int c = 1; c < table.Columns.Count; c++)
        {
            var head = table.Columns[c];
            // The message shows the 1-based number (index 2 becomes column 3), while col keeps the
            // 0-based index.
            var where = "столбец " + (c + 1);
            // The else-if chain reports only the first failing rule per header: empty, then
            // untyped, then an unknown spec and unit pair, which is only a warning.
            if (string.IsNullOrWhiteSpace(head.Raw))
                Add(found, Severity.Error, "Заголовок пустой", where, col: c);
            else if (!head.Typed)
                Add(found, Severity.Error, "В заголовке нет типа. Revit ждёт «Имя##length##millimeters», для текста — «Имя##other##»",
                    where, col: c);
            else if (!LookupSpecs.Known(head.Spec, head.Unit))
                Add(found, Severity.Warning,
                    "Незнакомая пара «" + head.Spec + " · " + head.Unit + "» — если Revit её не примет, он назовёт этот столбец в отчёте",
                    where, col: c);
        }

        // одинаковые — в формуле их просто не различить
        foreach (var dup in table.Columns.Skip(1)
                 .Select(h => (h.Name ?? "").Trim())
                 .Where(n => n.Length > 0)
                 .GroupBy(n => n, StringComparer.CurrentCultureIgnoreCase)
                 .Where(g => g.Count() > 1)
                 .Select(g => g.Key))
            Add(found, Severity.Warning, "Столбец «" + dup + "» повторяется — в формуле их не различить", "столбцы");
    }

    private static void CheckRows(LookupTable table, List<Problem> found)
    {
        if (table.Rows.Count == 0)
        {
            Add(found, Severity.Warning, "В таблице нет ни одной строки — искать в ней нечего", "таблица");
            return;
        }

        // Maps each trimmed key to the first row holding it, ignoring case. A repeat reports that
        // row's 1-based number.
        var seen = new Dictionary<string, int>(StringComparer.CurrentCultureIgnoreCase);
        int commas = 0;

        for (int r = 0; r < table.Rows.Count; r++)
        {
            var key = table.Cell(r, 0).Trim();
            if (key.Length == 0)
                Add(found, Severity.Warning, "Ключ строки пустой", "строка " + (r + 1), row: r, col: 0);
            else if (seen.TryGetValue(key, out int first))
                Add(found, Severity.Warning, "Ключ «" + key + "» уже есть в строке " + (first + 1),
                    "строка " + (r + 1), row: r, col: 0);
            else
                seen[key] = r;

            for (int c = 0; c < table.Columns.Count; c++)
            {
                var head = table.Columns[c];
                var text = table.Cell(r, c);

                // Counts every cell, key included, containing a comma or quote. They are reported
                // as one summary after the loop, not per cell.
                if (text.IndexOf(',') >= 0 || text.IndexOf('"') >= 0) commas++;

                // Key and non-numeric columns are checked for separators only, never parsed.
                if (c == 0 || !head.Numeric) continue;
                var where = "строка " + (r + 1) + " · " + Label(head, c);
                var v = text.Trim();
                if (v.Length == 0)
                {
                    Add(found, Severity.Warning, "Пустое значение в числовом столбце", where, row: r, col: c);
                    continue;
                }
                if (!TryNumber(v, out _))
                {
                    // "12,5" fails to parse but "12.5" parses, so the error names the decimal
                    // separator. "abc" gets the generic number message.
                    if (v.IndexOf(',') >= 0 && TryNumber(v.Replace(',', '.'), out _))
                        Add(found, Severity.Error, "«" + v + "» — десятичный разделитель тут точка, не запятая",
                            where, row: r, col: c);
                    else
                        Add(found, Severity.Error, "«" + v + "» — здесь ждут число", where, row: r, col: c);
                }
            }
        }

        if (commas > 0)
            Add(found, Severity.Info,
                "Значений с запятой или кавычкой: " + commas +
                ". Brasanix их сохранит, но выгрузка таблицы средствами самого Revit такое значение разрежет",
                "значения");
    }

    /// <summary>Как читает число Revit: точка, экспонента, без тысячных разрядов.</summary>
    public static bool TryNumber(string value, out double number) =>
        double.TryParse((value ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out number);

    /// <summary>Название столбца для замечаний: заголовок, а если его нет — номер, который увидит пользователь.</summary>
    public static string Label(ColumnHeader head, int index)
    {
        // Label falls back to the 1-based number: a blank name at index 2 gives column 3. Index 0
        // always gets the key label.
        if (head == null) return "столбец " + (index + 1);
        if (index == 0) return "ключ";
        return string.IsNullOrWhiteSpace(head.Name) ? "столбец " + (index + 1) : head.Name;
    }

    /// <summary>
    /// row and col default to -1, matching Problem's defaults for problems not tied to a cell.
    /// </summary>
    private static void Add(List<Problem> found, Severity sev, string text, string where,
        int row = -1, int col = -1) =>
        found.Add(new Problem { Sev = sev, Text = text, Where = where, Row = row, Col = col });
}

/// <summary>Что именно поменялось в сравнении таблиц.</summary>
public enum ChangeKind { Cell, RowAdded, RowRemoved, ColumnAdded, ColumnRemoved, ColumnUnit }
