/*
 * Reads the lookup tables of an open family document into SizeTable and SizeColumn objects. Read
 * asks the family's FamilySizeTableManager for table names, and ReadOne copies each table column
 * by column. Every cell is stored as the string AsValueString returns, and each header unit
 * becomes a short Russian label via UnitOf. A table that throws is logged and left out without
 * stopping the rest. A failure of the whole pass is logged and whatever was read so far is still
 * returned, sorted by name in the current culture.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Brasanix.Core;

namespace Brasanix.Module.Formula.Engine;

/// <summary>Столбец таблицы выбора: имя, единица, значения построчно.</summary>
public sealed class SizeColumn
{
    public string Name = string.Empty;
    public string Unit = string.Empty;

    /// <summary>Значения строкой, как их показывает Revit.</summary>
    public List<string> Values = new();

    /// <summary>
    /// Column caption; a column without a unit shows the name alone.
    /// </summary>
    public string Label => Unit.Length > 0 ? Name + " · " + Unit : Name;
}

/// <summary>
/// Таблица выбора типоразмеров семейства.
/// </summary>
public sealed class SizeTable
{
    public string Name = string.Empty;
    public int Rows;

    /// <summary>Все столбцы таблицы по порядку.</summary>
    public List<SizeColumn> Columns = new();

    /// <summary>Столбцы сверх первого.</summary>
    public IEnumerable<SizeColumn> Values => Columns.Skip(1);

    /// <summary>
    /// Counts only the columns beyond the first, which Values exposes. Max keeps a table with no
    /// columns at 0 instead of -1.
    /// </summary>
    public string Meta => "строк " + Rows + " · столбцов " + Math.Max(0, Columns.Count - 1);
}

/// <summary>
/// Читатель таблиц выбора. Таблицы есть только в документе семейства; для проекта
/// список пуст.
/// </summary>
public static class SizeTables
{
    public static List<SizeTable> Read(Document? doc)
    {
        var list = new List<SizeTable>();
        // A null document or a project document returns an empty list without logging.
        if (doc == null || !doc.IsFamilyDocument) return list;

        try
        {
            var manager = FamilySizeTableManager.GetFamilySizeTableManager(doc, doc.OwnerFamily.Id);
            if (manager == null) return list;

            foreach (string name in manager.GetAllSizeTableNames())
            {
                var table = ReadOne(manager, name);
                if (table != null) list.Add(table);
            }
        }
        catch (Exception e)
        {
            BrasanixLog.Write("formula: таблицы выбора не прочитались — " + e.Message);
        }

        // The log lists names in the manager's order, before sorting.
        BrasanixLog.Write("formula: таблиц выбора прочитано " + list.Count +
                       (list.Count > 0 ? " — " + string.Join(", ", list.Select(t => t.Name)) : ""));
        return list.OrderBy(t => t.Name, System.StringComparer.CurrentCulture).ToList();
    }

    private static SizeTable? ReadOne(FamilySizeTableManager manager, string name)
    {
        try
        {
            var raw = manager.GetSizeTable(name);
            if (raw == null) return null;

            var table = new SizeTable { Name = name, Rows = raw.NumberOfRows };
            for (int c = 0; c < raw.NumberOfColumns; c++)
            {
                var head = raw.GetColumnHeader(c);
                // A header without a name gets a 1-based placeholder, so column index 0 reads
                // "столбец 1".
                var col = new SizeColumn
                {
                    Name = head?.Name ?? "столбец " + (c + 1),
                    Unit = UnitOf(head)
                };
                // Each column holds one string per row, so Values[r] lines up with row r across
                // all columns.
                for (int r = 0; r < raw.NumberOfRows; r++)
                    col.Values.Add(raw.AsValueString(r, c) ?? string.Empty);
                table.Columns.Add(col);
            }
            return table;
        }
        catch (Exception e)
        {
            BrasanixLog.Write("formula: таблица «" + name + "» не прочиталась — " + e.Message);
            return null;
        }
    }

    private static string UnitOf(FamilySizeTableColumn? head)
    {
        if (head == null) return string.Empty;
        try
        {
            // Из идентификатора вида autodesk.unit.unit:millimeters-1.0.1 берётся имя
            // единицы без схемы и версии
            var id = head.GetUnitTypeId()?.TypeId ?? string.Empty;
            if (id.Length == 0) return string.Empty;
            // Worked example: "autodesk.unit.unit:millimeters-1.0.1" keeps "millimeters-1.0.1"
            // after the last colon. It is then cut at the first dash to "millimeters", which
            // Russian maps to "мм".
            int colon = id.LastIndexOf(':');
            string unit = colon >= 0 ? id.Substring(colon + 1) : id;
            int dash = unit.IndexOf('-');
            if (dash > 0) unit = unit.Substring(0, dash);
            return Russian(unit);
        }
        catch (Exception)
        {
            // A failure reading the unit only blanks the label; the column itself is still read.
            return string.Empty;
        }
    }

    /// <summary>Имя единицы по-русски; незнакомая остаётся как есть.</summary>
    private static string Russian(string unit) => unit.ToLowerInvariant() switch
    {
        "millimeters"  => "мм",
        "centimeters"  => "см",
        "meters"       => "м",
        "squaremeters" => "м²",
        "cubicmeters"  => "м³",
        "degrees"      => "°",
        "kilograms"    => "кг",
        "general"      => "",
        _              => unit,
    };
}
