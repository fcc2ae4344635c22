/*
 * Builds a semicolon-separated text table from parameter columns and named rows, and writes text
 * to disk as UTF-8 with a byte order mark. Build puts a fixed type-name cell first in the header,
 * then one cell per column with its unit appended when present. Each row starts with its key,
 * followed by its cells in the given order. Null column or row lists are treated as empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Brasanix.Module.TypeValues.Engine;

/// <summary>
/// Экспорт таблицы: точка с запятой, первая строка — заголовки, UTF-8 с BOM.
/// </summary>
public static class TypeValuesCsv
{
    public static string Build(List<TypeParam> columns, List<KeyValuePair<string, List<string>>> rows)
    {
        StringBuilder builder = new StringBuilder();
        List<string> head = new List<string> { "Типоразмер" };
        foreach (TypeParam p in columns ?? new List<TypeParam>())
        {
            // For a column named Width with unit mm the header cell reads "Width, mm". That comma
            // needs no quoting, because only semicolons separate cells.
            head.Add(p.Unit.Length > 0 ? p.Name + ", " + p.Unit : p.Name);
        }
        builder.AppendLine(Line(head));
        foreach (KeyValuePair<string, List<string>> row in rows ?? new List<KeyValuePair<string, List<string>>>())
        {
            List<string> cells = new List<string> { row.Key };
            // Rows are neither padded nor trimmed to the column count, so a short value list gives
            // a shorter line.
            cells.AddRange(row.Value ?? new List<string>());
            builder.AppendLine(Line(cells));
        }
        return builder.ToString();
    }

    public static void Save(string path, string text)
    {
        // Passing true makes UTF8Encoding write the byte order mark. Null text is written as an
        // empty string.
        File.WriteAllText(path, text ?? string.Empty, new UTF8Encoding(true));
    }

    private static string Line(List<string> cells)
    {
        return string.Join(";", cells.ConvertAll(Cell));
    }

    private static string Cell(string value)
    {
        string text = value ?? string.Empty;
        // A cell holding the separator, a quote or a line break is wrapped in quotes, with inner
        // quotes doubled, so a"b becomes "a""b".
        bool quote = text.IndexOf(';') >= 0 || text.IndexOf('"') >= 0 || text.IndexOf('\n') >= 0 || text.IndexOf('\r') >= 0;
        return quote ? "\"" + text.Replace("\"", "\"\"") + "\"" : text;
    }
}
