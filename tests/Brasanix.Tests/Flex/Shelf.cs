/*
 * Builds a furniture family named "Полка" with length, integer, yes/no, text and reporting area
 * parameters, then three types of width 600, 1200 and 900 mm. Only the 600 type gets height, shelf
 * count, visibility and mark, and depth is driven by a formula. Make leaves the 600 type current
 * and installs a rebuild check that fails whenever the current width is over 1000 mm. Width and
 * State read the family back, so tests can compare the full stored state before and after an
 * operation.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;

namespace Brasanix.Tests.Flex;

/// <summary>Семейство «Полка» на стенд-ине: три типоразмера по ширине; шире 1000 мм геометрия не строится.</summary>
static class Shelf
{
    /// <summary>
    /// The text the rebuild check returns, so tests can match the failure against it.
    /// </summary>
    public const string Why = "Не удаётся построить выдавливание";

    public static Document Make()
    {
        var doc = Document.NewFamily("Полка", new Category(BuiltInCategory.OST_Furniture, "Мебель"));
        var fm = doc.FamilyManager;
        var width = fm.AddParameter("Ширина", GroupTypeId.Geometry, SpecTypeId.Length, false);
        var height = fm.AddParameter("Высота", GroupTypeId.Geometry, SpecTypeId.Length, false);
        var depth = fm.AddParameter("Глубина", GroupTypeId.Geometry, SpecTypeId.Length, false);
        var shelves = fm.AddParameter("Полок", GroupTypeId.Constraints, SpecTypeId.Int.Integer, false);
        // Видна is the one instance parameter, through the last argument; every other parameter
        // here is per type.
        var shown = fm.AddParameter("Видна", GroupTypeId.Data, SpecTypeId.Boolean.YesNo, true);
        var mark = fm.AddParameter("Марка", GroupTypeId.Data, SpecTypeId.String.Text, false);
        var area = fm.AddParameter("Площадь", GroupTypeId.Geometry, SpecTypeId.Area, false);
        // As a reporting parameter, Площадь gets no value set for any type below.
        area.IsReporting = true;

        var first = fm.NewType("600");
        fm.Set(width, Mm(600));
        fm.Set(height, Mm(300));
        fm.Set(shelves, 3);
        fm.Set(shown, 1);
        fm.Set(mark, "П-1");
        fm.NewType("1200");
        fm.Set(width, Mm(1200));
        fm.NewType("900");
        fm.Set(width, Mm(900));
        // A formula belongs to the parameter, not to a type, so depth becomes half the width in
        // all three types.
        fm.SetFormula(depth, "Ширина / 2");
        // Each NewType switched the current type to the new one, so the 600 type is made current
        // again.
        fm.CurrentType = first;
        // The 1e-6 mm margin keeps a width of exactly 1000 mm from failing after the round trip
        // through feet; of the three types only 1200 trips the check.
        doc.RebuildFailure = d => Width(d) > 1000 + 1e-6 ? Why : null;
        return doc;
    }

    /// <summary>
    /// Millimetres to feet, the internal length unit: 600 mm gives about 1.9685.
    /// </summary>
    public static double Mm(double mm) => mm / 304.8;

    /// <summary>
    /// Reverses Mm for the current type, so a width set as Mm(1200) reads back as 1200 up to
    /// rounding.
    /// </summary>
    public static double Width(Document doc) =>
        doc.FamilyManager.CurrentType.AsDouble(doc.FamilyManager.get_Parameter("Ширина")).Value * 304.8;

    /// <summary>Всё, что хранит семейство: текущий тип и значения каждого типа.</summary>
    public static string State(Document doc)
    {
        // The current type name is followed by "type.parameter=value" for every type and
        // parameter, so a change in any type gives a different string.
        var fm = doc.FamilyManager;
        return fm.CurrentType.Name + "|" + string.Join("|", fm.Types.Cast<FamilyType>().SelectMany(t =>
            fm.GetParameters().Select(p => t.Name + "." + p.Definition.Name + "=" + t.AsValueString(p))));
    }
}
