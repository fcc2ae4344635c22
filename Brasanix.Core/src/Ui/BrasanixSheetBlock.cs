using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace Brasanix.Core.Ui;

/// <summary>Итог вставки: сколько ячеек записано, сколько отказано и сколько
/// отсечено за нижней границей таблицы.</summary>
public sealed class BrasanixBlockResult
{
    public int Written;
    public int Refused;
    public int Dropped;
    public bool Any => Written > 0;
}

/// <summary>
/// Excel-плечо сетки: копирование, вставка, заполнение вниз и вправо.
///
/// <para>Модель буфера как в Excel: блок — список строк, строка — список колонок,
/// таб между колонками, перевод строки между строками. Одна ячейка при нескольких
/// выделенных строках или колонках раскатывается по выделению, как это делает Excel.</para>
/// </summary>
public static class BrasanixSheetBlock
{
    /// <summary>Буфер в блок. Перевод строки в любом виде сводится к одному, пустые
    /// строки внутри блока сохраняются, отбрасывается только хвостовой перевод строки.</summary>
    public static List<List<string>> Split(string text)
    {
        var rows = new List<List<string>>();
        if (string.IsNullOrEmpty(text)) return rows;
        // Windows, old Mac and Unix line ends all collapse to "\n" before splitting, so
        // "a\r\nb\rc" gives three rows and no row ends in a stray '\r'.
        var all = text.Replace("\r\n", "\n").Replace("\r", "\n");
        if (all.EndsWith("\n")) all = all.Substring(0, all.Length - 1);
        foreach (var line in all.Split('\n'))
            rows.Add(line.Split('\t').ToList());
        return rows;
    }

    /// <summary>Сколько ячеек в блоке.</summary>
    public static int Size(List<List<string>> block)
        => block == null ? 0 : block.Sum(r => r.Count);

    /// <summary>Блок выделения в буфер. Возвращает число скопированных ячеек или 0, если
    /// выделение пусто или буфер не принял текст.</summary>
    public static int Copy(DataGrid grid, IBrasanixSheet sheet)
    {
        var rows = SelectedRows(grid);
        var cols = SelectedColumns(grid, sheet);
        if (rows.Count == 0 || cols.Count == 0) return 0;

        var lines = new StringBuilder();
        foreach (var row in rows)
            lines.AppendLine(string.Join("\t", cols.Select(c => sheet.Read(row, c) ?? string.Empty)));
        // The clipboard can throw when another process holds it; that case is logged and reported
        // as zero cells copied.
        try { Clipboard.SetText(lines.ToString()); }
        catch (Exception e) { BrasanixLog.Write("сетка: в буфер не положилось — " + e.Message); return 0; }
        // The count is rows times columns, e.g. 3 rows by 2 columns reports 6, including cells
        // that Read returned as null and were copied empty.
        return rows.Count * cols.Count;
    }

    /// <summary>Блок буфера в сетку: опорная ячейка — текущая, дальше всё — размером
    /// блока. Одна ячейка при нескольких выделенных строках или колонках ложится
    /// во все выделенные разом, как в Excel. Каждая ячейка идёт
    /// своим путём <see cref="IBrasanixSheet.Write"/>; отказы и строки за нижней границей
    /// таблицы считаются.</summary>
    public static BrasanixBlockResult Paste(DataGrid grid, IBrasanixSheet sheet, List<List<string>> block)
    {
        var result = new BrasanixBlockResult();
        if (grid == null || sheet == null || block == null || block.Count == 0) return result;

        var rows = Visible(grid);
        var top = grid.CurrentCell;
        var first = rows.IndexOf(top.Item);
        var origin = sheet.ColumnOf(top.Column);
        if (first < 0 || origin < 0) return result;

        // A single copied cell is spread over the whole selection only when more than one row or
        // column is selected; otherwise it falls through to the ordinary block paste at the
        // current cell.
        if (block.Count == 1 && block[0].Count == 1)
        {
            var rowsSel = SelectedRows(grid);
            var colsSel = SelectedColumns(grid, sheet);
            if (rowsSel.Count > 1 || colsSel.Count > 1)
            {
                var value = block[0][0].Trim();
                foreach (var row in rowsSel)
                    foreach (var col in colsSel)
                        Put(sheet, row, col, value, result);
                return result;
            }
        }

        for (var y = 0; y < block.Count; y++)
        {
            // Rows are counted in the grid's visible order from the current row, so after sorting,
            // a paste lands on the rows the user sees, not the source order.
            var i = first + y;
            // Overflow past the last row is counted cell by cell, e.g. a 5-row block pasted 2 rows
            // from the end drops 3 rows' cells; columns past the right edge are not dropped here
            // but passed on to Write.
            if (i >= rows.Count) { result.Dropped += block[y].Count; continue; }   // строка за границей таблицы отсечена
            for (var x = 0; x < block[y].Count; x++)
                Put(sheet, rows[i], origin + x, block[y][x].Trim(), result);
        }
        return result;
    }

    /// <summary>Ctrl+D: значения первой выделенной строки по выделенным колонкам вниз
    /// по видимому порядку сетки, как в Excel.</summary>
    public static BrasanixBlockResult FillDown(DataGrid grid, IBrasanixSheet sheet)
    {
        var result = new BrasanixBlockResult();
        var rows = SelectedRows(grid);
        var cols = SelectedColumns(grid, sheet);
        // At least two rows are needed, because the first selected row is the source and only the
        // rest receive its value.
        if (rows.Count < 2 || cols.Count == 0) return result;
        foreach (var col in cols)
        {
            // The source value is read once per column before any write, so writes to the rows
            // below cannot change what is being filled.
            var value = sheet.Read(rows[0], col) ?? string.Empty;
            foreach (var row in rows.Skip(1)) Put(sheet, row, col, value, result);
        }
        return result;
    }

    /// <summary>Ctrl+R: первая колонка по строкам вправо.</summary>
    public static BrasanixBlockResult FillRight(DataGrid grid, IBrasanixSheet sheet)
    {
        var result = new BrasanixBlockResult();
        var rows = SelectedRows(grid);
        var cols = SelectedColumns(grid, sheet);
        if (rows.Count == 0 || cols.Count < 2) return result;
        foreach (var row in rows)
        {
            var value = sheet.Read(row, cols[0]) ?? string.Empty;
            foreach (var col in cols.Skip(1)) Put(sheet, row, col, value, result);
        }
        return result;
    }

    /// <summary>Выделенные строки сетки по видимому порядку — не по порядку выделения:
    /// сетку переупорядочивают сортировкой.</summary>
    public static List<object> SelectedRows(DataGrid grid)
    {
        if (grid == null) return new List<object>();
        var view = Visible(grid);
        return grid.SelectedCells.Where(c => c.IsValid && c.Item != null).Select(c => c.Item)
            .Distinct().OrderBy(view.IndexOf).ToList();
    }

    /// <summary>Выделенные колонки — номера листа через <see cref="IBrasanixSheet.ColumnOf"/>,
    /// по возрастанию.</summary>
    public static List<int> SelectedColumns(DataGrid grid, IBrasanixSheet sheet)
    {
        if (grid == null || sheet == null) return new List<int>();
        return grid.SelectedCells.Where(c => c.IsValid && c.Column != null)
            .Select(c => sheet.ColumnOf(c.Column)).Where(i => i >= 0).Distinct().OrderBy(i => i).ToList();
    }

    private static List<object> Visible(DataGrid grid)
        => grid == null ? new List<object>() : grid.Items.Cast<object>().ToList();

    private static void Put(IBrasanixSheet sheet, object row, int column, string text, BrasanixBlockResult done)
    {
        // Every cell passes through Write, and a false result is tallied as refused without
        // stopping the rest of the block.
        if (sheet.Write(row, column, text)) { done.Written++; return; }
        done.Refused++;
    }
}
