/*
 * Exercises the shared reading helpers on a family document built in memory: parameter kinds,
 * lookup of parameters and types by name, raw and formatted values, read-only status, the order
 * and labels of parameter sections, and the project units used to convert and label values. Each
 * test builds its own family, so no state passes between them.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using Brasanix.Core;

namespace Brasanix.Tests.Core;

/// <summary>Чтение параметров, типов, разделов и единиц семейства (общее для Formula, Flex, FamilyAudit и TypeValues).</summary>
public class FamilyReadTests
{
    static FamilyManager Family(out Document doc)
    {
        doc = Document.NewFamily("Дверь");
        return doc.FamilyManager;
    }

    /// <summary>
    /// Each spec is paired with the kind KindOf must report; a material reference falls into Choice
    /// rather than a kind of its own.
    /// </summary>
    public static TheoryData<ForgeTypeId, BrasanixParamKind> Kinds => new()
    {
        { SpecTypeId.Length, BrasanixParamKind.Length },
        { SpecTypeId.Angle, BrasanixParamKind.Angle },
        { SpecTypeId.Area, BrasanixParamKind.Area },
        { SpecTypeId.Volume, BrasanixParamKind.Volume },
        { SpecTypeId.Boolean.YesNo, BrasanixParamKind.YesNo },
        { SpecTypeId.Int.Integer, BrasanixParamKind.Integer },
        { SpecTypeId.String.Text, BrasanixParamKind.Text },
        { SpecTypeId.Reference.Material, BrasanixParamKind.Choice },
    };

    /// <summary>
    /// A null parameter is checked in every row and must give Other rather than throw.
    /// </summary>
    [Theory]
    [MemberData(nameof(Kinds))]
    public void KindOf_reads_storage_then_spec(ForgeTypeId spec, BrasanixParamKind kind)
    {
        var fm = Family(out _);
        var p = fm.AddParameter("P", GroupTypeId.General, spec, false);
        Assert.Equal(kind, BrasanixFamilyRead.KindOf(p));
        Assert.Equal(BrasanixParamKind.Other, BrasanixFamilyRead.KindOf(null));
    }

    /// <summary>
    /// Name lookup is case-sensitive, so lower-case ширина finds nothing, and TypeNames keeps
    /// creation order rather than sorting, giving 900 before 1200; a null family gives an empty
    /// type list.
    /// </summary>
    [Fact]
    public void Find_and_TypeByName_match_names_exactly()
    {
        var fm = Family(out _);
        var width = fm.AddParameter("Ширина", GroupTypeId.Geometry, SpecTypeId.Length, false);
        fm.NewType("900");
        fm.NewType("1200");

        Assert.Same(width, BrasanixFamilyRead.Find(fm, "Ширина"));
        Assert.Null(BrasanixFamilyRead.Find(fm, "ширина"));
        Assert.Equal(new[] { "900", "1200" }, BrasanixFamilyRead.TypeNames(fm));
        Assert.Equal("1200", BrasanixFamilyRead.TypeByName(fm, "1200").Name);
        Assert.Null(BrasanixFamilyRead.TypeByName(fm, null));
        Assert.Empty(BrasanixFamilyRead.Types(null));
    }

    [Fact]
    public void ValueOf_gives_internal_values_and_TextOf_project_units()
    {
        var fm = Family(out var doc);
        var width = fm.AddParameter("Ширина", GroupTypeId.Geometry, SpecTypeId.Length, false);
        var count = fm.AddParameter("Створки", GroupTypeId.Data, SpecTypeId.Int.Integer, false);
        var mark = fm.AddParameter("Марка", GroupTypeId.Data, SpecTypeId.String.Text, false);
        var material = fm.AddParameter("Материал", GroupTypeId.Materials, SpecTypeId.Reference.Material, false);
        var oak = doc.Add(new Element { Name = "Дуб" });
        var type = fm.NewType("900");
        // Lengths are set in internal feet: 900 / 304.8 ≈ 2.9528 ft, which TextOf prints back as
        // 900 in the project's length unit.
        fm.Set(width, 900 / 304.8);
        fm.Set(count, 2);
        fm.Set(mark, "Д-1");
        fm.Set(material, oak.Id);

        Assert.Equal(900 / 304.8, (double)BrasanixFamilyRead.ValueOf(type, width), 9);
        Assert.Equal(2, BrasanixFamilyRead.ValueOf(type, count));
        Assert.Equal("Д-1", BrasanixFamilyRead.ValueOf(type, mark));
        // A material parameter reads as the name of the referenced element, not as its id.
        Assert.Equal("Дуб", BrasanixFamilyRead.ValueOf(type, material));
        Assert.Null(BrasanixFamilyRead.ValueOf(null, width));

        Assert.Equal("900", BrasanixFamilyRead.TextOf(type, width));
        Assert.Equal("Д-1", BrasanixFamilyRead.TextOf(type, mark));
        Assert.Equal(string.Empty, BrasanixFamilyRead.TextOf(type, null));
    }

    /// <summary>
    /// Only an existing parameter without the flag gives false; null counts as read-only.
    /// </summary>
    [Fact]
    public void IsReadOnly_counts_unknown_as_read_only()
    {
        var fm = Family(out _);
        var p = fm.AddParameter("P", GroupTypeId.General, SpecTypeId.Length, false);
        Assert.False(BrasanixFamilyRead.IsReadOnly(p));
        p.IsReadOnly = true;
        Assert.True(BrasanixFamilyRead.IsReadOnly(p));
        Assert.True(BrasanixFamilyRead.IsReadOnly(null));
    }

    [Fact]
    public void Groups_sort_in_host_order_with_label_fallback_and_unknown_last()
    {
        var fm = Family(out _);
        Definition Def(string name, ForgeTypeId group) => fm.AddParameter(name, group, SpecTypeId.Length, false).Definition;
        var defs = new[]
        {
            Def("a", GroupTypeId.Data), Def("b", GroupTypeId.General), Def("c", GroupTypeId.Geometry),
            Def("d", GroupTypeId.Constraints), Def("e", GroupTypeId.Materials),
        };

        // Sorting by RankOf puts the five sections in the host's order, Constraints, Materials,
        // Geometry (Размеры), General, Data, whatever order they were added in.
        var order = defs.OrderBy(d => BrasanixParamGroups.RankOf(d)).Select(d => BrasanixParamGroups.LabelOf(d));
        Assert.Equal(new[] { "Зависимости", "Материалы и отделка", "Размеры", "Общие", "Данные" }, order);

        // A group key the ranking does not know gets int.MaxValue, but given the label Размеры it
        // takes the same rank as Geometry.
        var odd = Def("f", new ForgeTypeId("autodesk.parameter.group:nonesuch-1.0.0"));
        Assert.Equal(int.MaxValue, BrasanixParamGroups.RankOf(odd));
        // Ключ не найден — место по подписи раздела.
        Assert.Equal(BrasanixParamGroups.RankOf(defs[2]), BrasanixParamGroups.RankOf(odd, "Размеры"));
        // Параметр без раздела — «Прочее», после всех известных.
        var none = Def("g", new ForgeTypeId());
        Assert.Equal("Прочее", BrasanixParamGroups.LabelOf(none));
        Assert.True(BrasanixParamGroups.RankOf(none) > BrasanixParamGroups.RankOf(defs[1]));
        Assert.True(BrasanixParamGroups.RankOf(none) < int.MaxValue);
    }

    [Fact]
    public void Units_read_each_project_unit_and_keep_defaults_for_unreadable_ones()
    {
        // With no document the defaults hold: millimetres, where 1 mm = 1/304.8 ft ≈ 0.00328
        // internal units.
        var defaults = BrasanixUnits.Read(null);
        Assert.Equal(1 / 304.8, defaults.LengthToInternal, 12);
        Assert.Equal("мм", defaults.LabelOf(BrasanixParamKind.Length));

        var doc = new Document("Проект", false);
        doc.GetUnits().SetFormatOptions(SpecTypeId.Length, new FormatOptions(UnitTypeId.Meters));
        // Metres are taken, 1 m = 1/0.3048 ≈ 3.2808 ft, while gradians are not, so the angle keeps
        // degrees with factor π/180 ≈ 0.01745.
        doc.GetUnits().SetFormatOptions(SpecTypeId.Angle, new FormatOptions(new ForgeTypeId("autodesk.unit.unit:gradians-1.0.0")));
        var u = BrasanixUnits.Read(doc);

        Assert.Equal(1 / 0.3048, u.FactorOf(BrasanixParamKind.Length), 12);
        Assert.Equal("м", u.LabelOf(BrasanixParamKind.Length));
        Assert.Equal(Math.PI / 180, u.FactorOf(BrasanixParamKind.Angle), 12);
        Assert.Equal("°", u.LabelOf(BrasanixParamKind.Angle));
        // Area was never set on the document yet reads as м²; Integer gets factor 1 and Text an
        // empty label.
        Assert.Equal("м²", u.LabelOf(BrasanixParamKind.Area));
        Assert.Equal(1.0, u.FactorOf(BrasanixParamKind.Integer));
        Assert.Equal(string.Empty, u.LabelOf(BrasanixParamKind.Text));
    }

    [Fact]
    public void Suffixes_give_symbol_factor_and_kind_of_expression_units()
    {
        // The suffix list is fixed and ordered; each factor turns one unit into feet, so 3 мм
        // times the first factor gives 3/304.8 ft.
        var s = BrasanixUnits.Suffixes();
        Assert.Equal(new[] { "мм", "см", "м", "°" }, s.Select(x => x.Symbol));
        Assert.Equal(3 / 304.8, 3 * s[0].Factor, 12);
        Assert.Equal(BrasanixParamKind.Angle, s[3].Kind);
        Assert.Equal(BrasanixParamKind.Length, s[2].Kind);
    }
}
