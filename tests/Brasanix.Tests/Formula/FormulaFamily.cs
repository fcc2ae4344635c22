/*
 * Builds the door family used by the formula tests: ten parameters covering length, area, integer,
 * yes/no, text, angle, an instance length, a material and a reporting length, plus two types with
 * widths 600 and 900 mm. Height and area get stored formulas, and a size table is imported from a
 * temporary CSV. Engine wraps a snapshot of the family in a FormulaEngine that takes each
 * parameter's formula from a draft when one is given and from the stored formula otherwise.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.DB;
using Brasanix.Module.Formula.Engine;

namespace Brasanix.Tests.Formula;

/// <summary>Семейство «Дверь» на стенд-ине: два типа (600 и 900), таблица выбора «Размеры дверей».</summary>
internal static class FormulaFamily
{
    /// <summary>
    /// Feet per millimetre: 600 * Mm is about 1.9685 feet.
    /// </summary>
    public const double Mm = 1 / 304.8;

    public static Document Make()
    {
        var doc = Document.NewFamily("Дверь");
        var fm = doc.FamilyManager;
        var w = fm.AddParameter("Ширина", GroupTypeId.Geometry, SpecTypeId.Length, false);
        var h = fm.AddParameter("Высота", GroupTypeId.Geometry, SpecTypeId.Length, false);
        var a = fm.AddParameter("Площадь", GroupTypeId.Geometry, SpecTypeId.Area, false);
        var n = fm.AddParameter("Створки", GroupTypeId.Data, SpecTypeId.Int.Integer, false);
        var y = fm.AddParameter("Петли", GroupTypeId.Data, SpecTypeId.Boolean.YesNo, false);
        var t = fm.AddParameter("Марка", GroupTypeId.Data, SpecTypeId.String.Text, false);
        var g = fm.AddParameter("Угол", GroupTypeId.Geometry, SpecTypeId.Angle, false);
        fm.AddParameter("Зазор", GroupTypeId.Geometry, SpecTypeId.Length, true);
        fm.AddParameter("Материал", GroupTypeId.Materials, SpecTypeId.Reference.Material, false);
        fm.AddParameter("Отчётный", GroupTypeId.Geometry, SpecTypeId.Length, false).IsReporting = true;

        fm.NewType("600");
        // Type 600 gets the mark and a right angle of π/2 radians, shown as 90°; type 900 sets
        // only width, leaves and hinges.
        fm.Set(w, 600 * Mm); fm.Set(n, 1); fm.Set(y, 1); fm.Set(t, "Д-1"); fm.Set(g, Math.PI / 2);
        fm.NewType("900");
        fm.Set(w, 900 * Mm); fm.Set(n, 2); fm.Set(y, 0);

        // The lookup is keyed by width with 2000 mm as default, so 600 gets 2100 mm and 900,
        // absent from the table, gets 2000 mm.
        fm.SetFormula(h, "size_lookup(Размеры дверей, \"Высота\", 2000 мм, Ширина)");
        fm.SetFormula(a, "Ширина * Высота");

        // A unique folder per call so runs never share the file; the table is then used under the
        // file's name, Размеры дверей.
        var dir = Path.Combine(Path.GetTempPath(), "brasanix-formula-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            var csv = Path.Combine(dir, "Размеры дверей.csv");
            // Headers use the name##type##unit form after a first column of row names; the rows
            // map width 600 to 2100 and 800 to 2200.
            File.WriteAllText(csv, "Строка,Ширина##length##millimeters,Высота##length##millimeters\n"
                                 + "узкая,600,2100\nширокая,800,2200\n");
            // The manager is created before it is fetched for the import; the finally block
            // removes the folder even if the import throws.
            FamilySizeTableManager.CreateFamilySizeTableManager(doc, doc.OwnerFamily.Id);
            FamilySizeTableManager.GetFamilySizeTableManager(doc, doc.OwnerFamily.Id)
                .ImportSizeTable(doc, csv, new FamilySizeTableErrorInfo());
        }
        finally { Directory.Delete(dir, true); }
        return doc;
    }

    /// <summary>Движок, как его собирает окно: снимок семейства, таблицы, формулы — сохранённые или черновые.</summary>
    public static FormulaEngine Engine(Document doc, Dictionary<string, string> drafts = null)
    {
        var snap = FamilySnapshot.Read(doc);
        // A draft wins over the stored formula; a name with neither, or not in the snapshot at
        // all, yields an empty string.
        Func<string, string> formulaOf = n => drafts != null && drafts.TryGetValue(n, out var d) ? d : snap.Find(n)?.Formula ?? "";
        return new FormulaEngine(snap, formulaOf) { Tables = SizeTables.Read(doc) };
    }
}
