/*
 * Tests the type-values engine, which works in several stages. TypeValuesRead turns a family into
 * a snapshot of types and parameters with captions, chips, lock texts and display strings.
 * TypeValuesWrite.Apply takes that snapshot's parameter list and a plan of WriteItems and changes
 * the family type by type. TypeValuesCsv and TypeNumber cover export and text parsing. Write tests
 * read first, because Apply needs snap.Params for each parameter's kind, and every test builds its
 * own family through Family().
 */
using System.IO;
using Autodesk.Revit.DB;
using Brasanix.Core;
using Brasanix.Module.TypeValues.Engine;

namespace Brasanix.Tests.TypeValues;

public class TypeValuesEngineTests
{
    /// <summary>
    /// Revit stores lengths in feet, and one millimetre is 1/304.8 foot, so 500 * Mm is the stored
    /// value behind a displayed 500.
    /// </summary>
    private const double Mm = 1 / 304.8;

    // Семейство с параметром каждого рода и двумя типоразмерами; текущий — «B».
    private static Document Family()
    {
        // Бетон is added but never assigned, so the material options include an unused entry. Type
        // B leaves Коэффициент and Количество unset and clears Материал with an invalid id.
        var doc = Document.NewFamily("Кронштейн", new Category(BuiltInCategory.OST_GenericModel, "Обобщённые модели"));
        var steel = doc.Add(new Material { Name = "Сталь" });
        doc.Add(new Material { Name = "Бетон" });
        var fm = doc.FamilyManager;
        var w = fm.AddParameter("Ширина", GroupTypeId.Geometry, SpecTypeId.Length, false);
        var k = fm.AddParameter("Коэффициент", GroupTypeId.Data, SpecTypeId.Number, false);
        var n = fm.AddParameter("Количество", GroupTypeId.Data, SpecTypeId.Int.Integer, false);
        var v = fm.AddParameter("Видимость", GroupTypeId.Data, SpecTypeId.Boolean.YesNo, false);
        var t = fm.AddParameter("Марка", GroupTypeId.Data, SpecTypeId.String.Text, false);
        var m = fm.AddParameter("Материал", GroupTypeId.Materials, SpecTypeId.Reference.Material, false);
        fm.SetFormula(fm.AddParameter("Высота", GroupTypeId.Geometry, SpecTypeId.Length, false), "Ширина * 2");
        fm.NewType("A"); fm.Set(w, 500 * Mm); fm.Set(k, 2.0); fm.Set(n, 3); fm.Set(v, 1); fm.Set(t, "К-1"); fm.Set(m, steel.Id);
        fm.NewType("B"); fm.Set(w, 300 * Mm); fm.Set(v, 0); fm.Set(t, "К-2"); fm.Set(m, ElementId.InvalidElementId);
        return doc;
    }

    private static FamilyType Type(Document doc, string name) => BrasanixFamilyRead.TypeByName(doc.FamilyManager, name);
    private static FamilyParameter Param(Document doc, string name) => BrasanixFamilyRead.Find(doc.FamilyManager, name);

    private static WriteItem Edit(string type, params (string Param, string Now)[] changes)
    {
        // SavedName is the name the type had when read. For a plain edit it equals Name, while a
        // rename changes Name and keeps SavedName.
        var item = new WriteItem { Kind = WriteKind.Edit, Name = type, SavedName = type };
        foreach (var (p, now) in changes) item.Changes.Add(new WriteChange { Param = p, Now = now });
        return item;
    }

    // «Прервать» нажато, пока пишется первый типоразмер.
    private sealed class StopAfterFirst : IWriteProgress
    {
        public bool IsCanceled { get; private set; }
        /// <summary>
        /// Every Step call raises the flag, so it is already set once the first type reports
        /// progress. The cancel test expects that type to be written and the next one skipped.
        /// </summary>
        public void Step(string typeName, int done, int total) => IsCanceled = true;
    }

    [Fact]
    public void Read_GivesTypesParamsKindsLocksAndValues()
    {
        var doc = Family();
        // A reporting parameter and a read-only one are added to check their lock texts. With
        // Высота's formula that makes three locked parameters out of nine, leaving six editable.
        doc.FamilyManager.AddParameter("Объём", GroupTypeId.Data, SpecTypeId.Volume, false).IsReporting = true;
        doc.FamilyManager.AddParameter("Код", GroupTypeId.Data, SpecTypeId.String.Text, false).IsReadOnly = true;
        var snap = TypeValuesRead.Read(doc);

        Assert.Equal(("Кронштейн", "Обобщённые модели", "B"), (snap.FamilyName, snap.Category, snap.CurrentType));
        Assert.Equal(new[] { "A", "B" }, snap.Types.Select(t => t.Name));
        var p = snap.Params.ToDictionary(x => x.Name);
        Assert.Equal(BrasanixParamKind.Length, p["Ширина"].Kind);
        Assert.Equal(("мм", ValueChip.Dimension), (p["Ширина"].Caption, p["Ширина"].Chip));
        Assert.Equal(("число", "целое"), (p["Коэффициент"].Caption, p["Количество"].Caption));
        Assert.Equal(ValueChip.YesNo, p["Видимость"].Chip);
        Assert.Equal(ValueChip.Text, p["Марка"].Chip);
        // The list starts with (нет) for no material, followed by document materials in name order
        // rather than the order they were added.
        Assert.Equal(new[] { "(нет)", "Бетон", "Сталь" }, p["Материал"].Options);
        Assert.Equal(("Значение ведёт формула", "Только для чтения"), (p["Высота"].Locked, p["Код"].Locked));
        Assert.StartsWith("Отчётный параметр", p["Объём"].Locked);
        Assert.Equal(6, p.Values.Count(x => x.Editable));
        var a = snap.Types[0];
        // Values come back as display text. The stored foot value shows as 500, 2.0 shows as 2,
        // flag 1 as Да and the material id as its name.
        Assert.Equal(new[] { "500", "2", "3", "Да", "К-1", "Сталь" },
            new[] { "Ширина", "Коэффициент", "Количество", "Видимость", "Марка", "Материал" }.Select(a.Value));
        // B's flag 0 reads Нет and its invalid material id reads (нет).
        Assert.Equal(("Нет", "(нет)"), (snap.Types[1].Value("Видимость"), snap.Types[1].Value("Материал")));
    }

    [Fact]
    public void Write_EditsEachKindOfValue_AndPutsBackTheCurrentType()
    {
        var doc = Family();
        var snap = TypeValuesRead.Read(doc);
        var plan = new List<WriteItem>
        {
            Edit("A", ("Ширина", "600"), ("Коэффициент", "2,5"), ("Количество", "5"), ("Видимость", "Нет"),
                ("Марка", "К-9"), ("Материал", "Бетон")),
        };

        var result = TypeValuesWrite.Apply(doc, snap.Params, plan, null);

        Assert.Equal((6, 0), (result.Written, result.Rejected));
        var a = Type(doc, "A");
        // The comparison is to nine places because 600 mm is a fractional number of feet.
        Assert.Equal(600 * Mm, a.AsDouble(Param(doc, "Ширина")).Value, 9);
        Assert.Equal(2.5, a.AsDouble(Param(doc, "Коэффициент")));
        Assert.Equal(5, a.AsInteger(Param(doc, "Количество")));
        Assert.Equal(0, a.AsInteger(Param(doc, "Видимость")));
        Assert.Equal("К-9", a.AsString(Param(doc, "Марка")));
        Assert.Equal("Бетон", a.AsValueString(Param(doc, "Материал")));
        // Writing A makes A current for a while, and Apply must leave B current again afterwards.
        Assert.Equal("B", doc.FamilyManager.CurrentType.Name);
    }

    [Fact]
    public void Volume_ReadsAndWritesInCubicMetres()
    {
        // One cubic foot is 0.028316846592 cubic metres, so M3 is one cubic metre expressed in
        // internal cubic feet.
        const double M3 = 1 / 0.028316846592;
        var doc = Family();
        var fm = doc.FamilyManager;
        fm.Set(fm.AddParameter("Объём", GroupTypeId.Data, SpecTypeId.Volume, false), 1 * M3);
        var snap = TypeValuesRead.Read(doc);

        // The value sits on B because Set on the newly added parameter applies to the current
        // type, which is B.
        Assert.Equal(("м³", "1"), (snap.Params.Single(p => p.Name == "Объём").Caption, snap.Types[1].Value("Объём")));
        TypeValuesWrite.Apply(doc, snap.Params, new List<WriteItem> { Edit("B", ("Объём", "2")) }, null);
        Assert.Equal(2 * M3, Type(doc, "B").AsDouble(Param(doc, "Объём")).Value, 9);
    }

    [Fact]
    public void Write_DeletesRenamesAndCopiesTypes_ReportingARefusedValue()
    {
        var doc = Family();
        var snap = TypeValuesRead.Read(doc);
        var rename = Edit("A", ("Материал", "Золото"));
        rename.Name = "A1";
        // The rename travels as a change with Rename set, Was holding the old name and Now the new
        // one, placed ahead of the material change.
        rename.Changes.Insert(0, new WriteChange { Rename = true, Param = "Имя типоразмера", Was = "A", Now = "A1" });
        var plan = new List<WriteItem>
        {
            new WriteItem { Kind = WriteKind.Delete, Name = "B", SavedName = "B" },
            rename,
            new WriteItem { Kind = WriteKind.New, Name = "C", Source = "A1", Changes = { new WriteChange { Param = "Ширина", Now = "700" } } },
        };

        var result = TypeValuesWrite.Apply(doc, snap.Params, plan, null);

        // Only the Золото value is rejected, because no material has that name. The rest of the
        // plan still goes through and A1 keeps Сталь.
        Assert.Equal((3, 1), (result.Written, result.Rejected));
        // Rejects is keyed through WriteResult.Key by the type's new name and the parameter.
        Assert.Equal("В документе нет «Золото»", result.Rejects[WriteResult.Key("A1", "Материал")]);
        Assert.Equal(new[] { "A1", "C" }, BrasanixFamilyRead.TypeNames(doc.FamilyManager));
        var c = Type(doc, "C");
        Assert.Equal(700 * Mm, c.AsDouble(Param(doc, "Ширина")).Value, 9);
        Assert.Equal("К-1", c.AsString(Param(doc, "Марка")));
        Assert.Equal("Сталь", Type(doc, "A1").AsValueString(Param(doc, "Материал")));
    }

    [Fact]
    public void Write_TypeRolledBackByRevit_IsRefusedWhole_TheNextOneIsWritten()
    {
        var doc = Family();
        var snap = TypeValuesRead.Read(doc);
        var plan = new List<WriteItem> { Edit("A", ("Марка", "К-7"), ("Количество", "4")), Edit("B", ("Марка", "К-8")) };
        // The posted error fails only the first type's write, so both of A's values are rejected
        // with the error text and A keeps К-1. B's single value is still written.
        doc.PostFailure(FailureSeverity.Error, "Размеры не согласуются");

        var result = TypeValuesWrite.Apply(doc, snap.Params, plan, null);

        Assert.Equal((1, 2), (result.Written, result.Rejected));
        Assert.Equal("Размеры не согласуются", result.Rejects[WriteResult.Key("A", "Количество")]);
        Assert.Equal(("К-1", "К-8"), (Type(doc, "A").AsString(Param(doc, "Марка")), Type(doc, "B").AsString(Param(doc, "Марка"))));
    }

    [Fact]
    public void Write_CancelStopsBetweenTypes()
    {
        var doc = Family();
        var snap = TypeValuesRead.Read(doc);
        var plan = new List<WriteItem> { Edit("A", ("Марка", "К-7")), Edit("B", ("Марка", "К-8")) };

        var result = TypeValuesWrite.Apply(doc, snap.Params, plan, new StopAfterFirst());

        Assert.Equal((true, 1, 1), (result.Canceled, result.Done, result.Written));
        // B was never reached, so it keeps К-2.
        Assert.Equal("К-2", Type(doc, "B").AsString(Param(doc, "Марка")));
    }

    [Fact]
    public void Csv_ExportsHeaderWithUnitsAndQuotedCells_WithBom()
    {
        var doc = Family();
        var fm = doc.FamilyManager;
        fm.Set(Param(doc, "Марка"), "Уголок \"50;50\"");
        var snap = TypeValuesRead.Read(doc);
        var columns = snap.Params.Where(p => p.Name is "Ширина" or "Марка" or "Видимость").ToList();
        // Each row pairs a type name with its display values in the same order as columns.
        var rows = snap.Types.Select(t => new KeyValuePair<string, List<string>>(t.Name, columns.Select(p => t.Value(p.Name)).ToList())).ToList();

        var text = TypeValuesCsv.Build(columns, rows);

        // Ширина gets its unit after a comma, text and flag headers stay bare, and the row-label
        // column is headed Типоразмер.
        var head = string.Join(";", columns.Select(p => p.Name == "Ширина" ? "Ширина, мм" : p.Name));
        var lines = text.Split(Environment.NewLine);
        Assert.Equal("Типоразмер;" + head, lines[0]);
        // The third line is type B, whose Марка holds quotes and a semicolon. The cell is
        // therefore wrapped in quotes, with each inner quote doubled.
        Assert.Contains("\"Уголок \"\"50;50\"\"\"", lines[2]);
        Assert.StartsWith("B;", lines[2]);
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".csv");
        try
        {
            TypeValuesCsv.Save(path, text);
            // Save must start the file with the UTF-8 byte order mark.
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, File.ReadAllBytes(path).Take(3));
        }
        finally { File.Delete(path); }
    }

    /// <summary>
    /// Parse accepts a comma or point as the decimal sign, ordinary or no-break spaces between
    /// digit groups, and surrounding spaces. Text with units or empty text gives null.
    /// </summary>
    [Theory]
    [InlineData("1 234,5", 1234.5)]
    [InlineData("1\u00A0234.5", 1234.5)]
    [InlineData(" -0,25 ", -0.25)]
    [InlineData("12 мм", null)]
    [InlineData("", null)]
    public void Number_ReadsCommaOrPointAndSpaces(string text, double? value) => Assert.Equal(value, TypeNumber.Parse(text));

    [Fact]
    public void Number_ShownThenReadBack_KeepsItsValue_InACultureWithCommaGroups()
    {
        var was = System.Globalization.CultureInfo.CurrentCulture;
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("en-US");
        // In en-US a comma groups thousands. If Text used it, Parse would read the comma as a
        // decimal sign, so Text must avoid that, and here the value also rounds to 1234.
        try { Assert.Equal(1234, TypeNumber.Parse(TypeNumber.Text(1234.0004))); }
        finally { System.Globalization.CultureInfo.CurrentCulture = was; }
    }

    /// <summary>
    /// ParseFlag accepts yes and no words and signs like Да, + and ложь, treats blank text as no
    /// and returns null for anything else.
    /// </summary>
    [Theory]
    [InlineData("Да", true)]
    [InlineData("+", true)]
    [InlineData("ложь", false)]
    [InlineData(" ", false)]
    [InlineData("может", null)]
    public void Flag_ReadsYesNoWordsAndRefusesOthers(string text, bool? value) => Assert.Equal(value, TypeNumber.ParseFlag(text));
}
