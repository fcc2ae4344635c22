/*
 * Builds a family whose formulas call size_lookup with a quoted literal, a bracketed text
 * parameter and a bare word. It checks which parameter and table pairs LookupUsage.Read reports.
 */
using Autodesk.Revit.DB;
using Brasanix.Module.Lookup.Engine;

namespace Brasanix.Tests.Lookup;

public class LookupUsageTests
{
    [Fact]
    public void Read_FindsTheTablesFormulasCall_ByLiteralAndByTextParameter()
    {
        var doc = Document.NewFamily("Отвод");
        var fm = doc.FamilyManager;
        var table = fm.AddParameter("Таблица", GroupTypeId.Data, SpecTypeId.String.Text, false);
        fm.NewType("Т1"); fm.Set(table, "Трубы");
        fm.NewType("Т2"); fm.Set(table, "Опоры");
        fm.NewType("Т3"); fm.Set(table, "Трубы");
        fm.SetFormula(fm.AddParameter("D", GroupTypeId.Geometry, SpecTypeId.Length, false), "size_lookup(\"Фланцы\", \"D\", 10 mm, DN)");
        // With a bracketed text parameter as the table argument, each distinct value of it across
        // the types counts once, in type order. That gives Трубы then Опоры, and the repeat from
        // Т3 is dropped.
        fm.SetFormula(fm.AddParameter("S", GroupTypeId.Geometry, SpecTypeId.Length, false), "if(DN > 0, size_lookup ( [Таблица], \"S\", 1 mm, DN), 0 mm)");
        // A bare name that is neither quoted nor bracketed yields an empty table name. L has no
        // size_lookup call and does not appear.
        fm.SetFormula(fm.AddParameter("T", GroupTypeId.Geometry, SpecTypeId.Length, false), "size_lookup(Нет, \"T\", 1 mm, DN)");
        fm.SetFormula(fm.AddParameter("L", GroupTypeId.Geometry, SpecTypeId.Length, false), "DN * 2");

        var refs = LookupUsage.Read(doc).Select(u => (u.Param, u.Table)).ToList();

        Assert.Equal(new[] { ("D", "Фланцы"), ("S", "Трубы"), ("S", "Опоры"), ("T", "") }, refs);
    }
}
