using System;
using System.Collections.Generic;
using System.Linq;

namespace Brasanix.Module.Lookup.Engine;

/// <summary>Одна правка относительно сохранённой таблицы.</summary>
public class LookupChange
{
    public ChangeKind Kind;
    public string Where = "";
    public string Was = "";
    public string Now = "";
    /// <summary>Показывать «было → стало», а не одно значение.</summary>
    public bool Paired;
}

public class LookupDiffResult
{
    public List<LookupChange> Changes = new List<LookupChange>();
    public string Summary = "";
    public bool Any => Changes.Count > 0;
}

/// <summary>
/// Разбор правок таблицы. Строки сопоставляются по имени строки (ведущий столбец),
/// столбцы — по имени, поэтому перестановка строк или столбцов правкой не считается.
/// </summary>
public static class LookupDiff
{
    public static LookupDiffResult Compare(LookupTable baseline, LookupTable current)
    {
        var res = new LookupDiffResult();
        var was = baseline ?? new LookupTable { Columns = { new ColumnHeader() } };
        if (current == null) return res;

        // столбцы: ведущий — всегда нулевой, остальные по имени
        var pairs = new List<(int Was, int Now)> { (0, 0) };
        var free = Enumerable.Range(1, Math.Max(0, was.Columns.Count - 1)).ToList();
        for (int c = 1; c < current.Columns.Count; c++)
        {
            var key = ColumnKey(current.Columns[c], c);
            var match = free.FirstOrDefault(i => ColumnKey(was.Columns[i], i) == key);
            if (match > 0)
            {
                free.Remove(match);
                pairs.Add((match, c));
                var a = was.Columns[match]; var b = current.Columns[c];
                if (!Same(a.Spec, b.Spec) || !Same(a.Unit, b.Unit))
                    res.Changes.Add(new LookupChange { Kind = ChangeKind.ColumnUnit, Where = "столбец «" + LookupValidation.Label(b, c) + "»",
                        Was = a.TypeLabel, Now = b.TypeLabel, Paired = true });
            }
            else
                res.Changes.Add(new LookupChange { Kind = ChangeKind.ColumnAdded, Where = "столбец «" + LookupValidation.Label(current.Columns[c], c) + "»",
                    Now = current.Columns[c].Raw });
        }
        foreach (var i in free)
            res.Changes.Add(new LookupChange { Kind = ChangeKind.ColumnRemoved, Where = "столбец «" + LookupValidation.Label(was.Columns[i], i) + "»",
                Now = was.Columns[i].Raw });

        // строки: по имени строки; повторяющиеся имена — по порядку появления
        var left = Enumerable.Range(0, was.Rows.Count).ToList();
        var rows = new List<LookupChange>();
        for (int r = 0; r < current.Rows.Count; r++)
        {
            var key = current.Cell(r, 0).Trim();
            var at = left.FindIndex(i => string.Equals(was.Cell(i, 0).Trim(), key, StringComparison.CurrentCultureIgnoreCase));
            if (at < 0)
            {
                rows.Add(new LookupChange { Kind = ChangeKind.RowAdded, Where = RowName(current, r), Now = Values(current, r) });
                continue;
            }
            var w = left[at]; left.RemoveAt(at);
            foreach (var (pw, pn) in pairs)
            {
                var a = was.Cell(w, pw); var b = current.Cell(r, pn);
                if (a != b)
                    rows.Add(new LookupChange { Kind = ChangeKind.Cell, Where = RowName(current, r) + " · " + LookupValidation.Label(current.Columns[pn], pn),
                        Was = a, Now = b, Paired = true });
            }
        }
        foreach (var w in left)
            rows.Add(new LookupChange { Kind = ChangeKind.RowRemoved, Where = RowName(was, w), Now = Values(was, w) });
        res.Changes.AddRange(rows);

        res.Summary = Summary(res.Changes);
        return res;
    }

    static string ColumnKey(ColumnHeader h, int index)
        => string.IsNullOrWhiteSpace(h.Name) ? "#" + index : h.Name.Trim().ToLowerInvariant();

    static bool Same(string a, string b) => string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);

    static string RowName(LookupTable t, int r)
    {
        var key = t.Cell(r, 0).Trim();
        return key.Length > 0 ? "строка «" + key + "»" : "строка " + (r + 1);
    }

    static string Values(LookupTable t, int r)
        => string.Join(" · ", Enumerable.Range(1, Math.Max(0, t.Columns.Count - 1)).Select(c => t.Cell(r, c)));

    static string Summary(List<LookupChange> changes)
    {
        int Count(ChangeKind k) => changes.Count(c => c.Kind == k);
        var parts = new List<string>();
        if (Count(ChangeKind.Cell) > 0)          parts.Add("ячеек изменено: " + Count(ChangeKind.Cell));
        if (Count(ChangeKind.RowAdded) > 0)      parts.Add("строк добавлено: " + Count(ChangeKind.RowAdded));
        if (Count(ChangeKind.RowRemoved) > 0)    parts.Add("строк удалено: " + Count(ChangeKind.RowRemoved));
        if (Count(ChangeKind.ColumnAdded) > 0)   parts.Add("столбцов добавлено: " + Count(ChangeKind.ColumnAdded));
        if (Count(ChangeKind.ColumnRemoved) > 0) parts.Add("столбцов удалено: " + Count(ChangeKind.ColumnRemoved));
        if (Count(ChangeKind.ColumnUnit) > 0)    parts.Add("сменилась единица: " + Count(ChangeKind.ColumnUnit));
        return parts.Count == 0 ? "значения прежние" : string.Join(" · ", parts);
    }
}
