/*
 * Tests the lookup table engine. LookupCsv writes and reads CSV in UTF-8 with or without BOM and
 * in code page 1251; ColumnHeader splits name##spec##unit headers; LookupValidation reports one
 * problem per rule with its severity; LookupDiff lists edits against a saved baseline. The diff
 * tests mark a table saved, edit it, then compare the baseline with the edited table, and
 * reordering rows alone must count as no change.
 */
using System.Text;
using Brasanix.Core;
using Brasanix.Module.Lookup.Engine;

namespace Brasanix.Tests.Lookup;

public class LookupCsvTests
{
    /// <summary>
    /// The header row has an empty key column; the second row holds quotes and a comma to exercise
    /// quoting, the third an empty cell.
    /// </summary>
    static readonly List<List<string>> Rows = new()
    {
        new() { "", "Ширина##length##millimeters", "Марка##other##" },
        new() { "Ду20", "20.5", "труба \"лёгкая\", ГОСТ" },
        new() { "Ду25", "25", "" },
    };

    [Theory]
    [InlineData(65001, true)]
    [InlineData(65001, false)]
    [InlineData(1251, false)]
    public void BuildThenReadFileAndParse_GivesTheSameRows(int codePage, bool bom)
    {
        var csv = LookupCsv.Build(Rows);
        // The quotes inside the field are doubled and the whole field is quoted, because it holds
        // both quotes and a comma.
        Assert.Contains("\"труба \"\"лёгкая\"\", ГОСТ\"", csv);

        // Code page 1251 is taken from WriteCandidates, so only encodings the writer offers are
        // tested; ReadFile must find the encoding without being told.
        var enc = codePage == 65001 ? new UTF8Encoding(bom) : LookupCsv.WriteCandidates.First(e => e.CodePage == codePage);
        var path = Path.Combine(Path.GetTempPath(), "brasanix-lookup-" + Guid.NewGuid() + ".csv");
        File.WriteAllText(path, csv, enc);
        try { Assert.Equal(Rows, LookupCsv.Parse(LookupCsv.ReadFile(path))); }
        finally { File.Delete(path); }
    }
}

public class ColumnHeaderTests
{
    [Theory]
    [InlineData("Ширина##length##millimeters", "Ширина", "length", "millimeters", true, true)]
    [InlineData("Марка##other##", "Марка", "other", "", true, false)]
    [InlineData("Ширина", "Ширина", "", "", false, false)]
    [InlineData("", "", "", "", false, false)]
    public void Parse_SplitsAndRawRoundTrips(string raw, string name, string spec, string unit, bool typed, bool numeric)
    {
        // Typed needs the ## parts and Numeric also a unit; Raw must rebuild the header exactly,
        // including the empty unit after Марка##other##.
        var h = ColumnHeader.Parse(raw);
        Assert.Equal((name, spec, unit, typed, numeric), (h.Name, h.Spec, h.Unit, h.Typed, h.Numeric));
        Assert.Equal(raw, h.Raw);
        Assert.Equal(raw, ColumnHeader.Parse(h.Raw).Raw);
    }
}

public class LookupValidationTests
{
    const string Good = ",D##length##millimeters,Марка##other##\r\nØ20,20,A\r\nØ25,25.5,B\r\n";

    /// <summary>
    /// The table's own name is appended to the others, so the name check must not flag the table
    /// itself; with name "трубы" the other is "Трубы", which triggers the case-insensitive
    /// duplicate.
    /// </summary>
    static List<Problem> Check(string csv, string name = "Трубы", params string[] others)
        => LookupValidation.Check(LookupTable.FromCsv(name, csv), others.Append(name).ToList());

    [Fact]
    public void GoodTable_HasNoProblems() => Assert.Empty(Check(Good));

    /// <summary>
    /// Examples: Ø20 and ø20 differ only in case, so the second key is a warning pointing at row 1;
    /// "1,5" in a length column is an error asking for a dot; a key holding a comma is only info.
    /// </summary>
    [Theory]
    [InlineData("", Good, Severity.Error, "нет имени")]
    [InlineData("Тру/бы", Good, Severity.Error, "недопустимые символы")]
    [InlineData("трубы", Good, Severity.Error, "уже есть таблица")]
    [InlineData("Трубы", "Имя\r\nØ20\r\n", Severity.Error, "ключевой столбец")]
    [InlineData("Трубы", ",,D##length##millimeters\r\nØ20,1,2\r\n", Severity.Error, "Заголовок пустой")]
    [InlineData("Трубы", ",D\r\nØ20,1\r\n", Severity.Error, "нет типа")]
    [InlineData("Трубы", ",D##length##kilograms\r\nØ20,1\r\n", Severity.Warning, "Незнакомая пара")]
    [InlineData("Трубы", ",D##length##millimeters,d##length##meters\r\nØ20,1,2\r\n", Severity.Warning, "повторяется")]
    [InlineData("Трубы", ",D##length##millimeters\r\n", Severity.Warning, "нет ни одной строки")]
    [InlineData("Трубы", ",D##length##millimeters\r\n,1\r\n", Severity.Warning, "Ключ строки пустой")]
    [InlineData("Трубы", ",D##length##millimeters\r\nØ20,1\r\nø20,2\r\n", Severity.Warning, "уже есть в строке 1")]
    [InlineData("Трубы", ",D##length##millimeters\r\nØ20,\r\n", Severity.Warning, "Пустое значение")]
    [InlineData("Трубы", ",D##length##millimeters\r\nØ20,abc\r\n", Severity.Error, "ждут число")]
    [InlineData("Трубы", ",D##length##millimeters\r\nØ20,\"1,5\"\r\n", Severity.Error, "точка, не запятая")]
    [InlineData("Трубы", ",M##other##\r\n\"Ø20, лёгкая\",x\r\n", Severity.Info, "с запятой или кавычкой")]
    public void EachRule_IsReported(string name, string csv, Severity sev, string text)
        => Assert.Contains(Check(csv, name, name == "трубы" ? "Трубы" : "Другая"), p => p.Sev == sev && p.Text.Contains(text));
}

public class LookupDiffTests
{
    static LookupTable Saved()
    {
        // Three rows with two length columns; MarkSaved records the baseline that Compare later
        // reads.
        var t = LookupTable.FromCsv("Трубы", ",D##length##millimeters,S##length##millimeters\r\nØ20,20,2\r\nØ25,25,2.5\r\nØ32,32,3\r\n");
        t.OriginalName = "Трубы";
        t.MarkSaved();
        return t;
    }

    [Fact]
    public void EditedTable_ListsEachChange()
    {
        var t = Saved();
        // Five edits, one of each kind; the changed cell is reported with its row key Ø20 and both
        // values, so Paired is true.
        t.Rows[0][1] = "21";                                             // ячейка
        t.RemoveRow(2);                                                  // строка Ø32
        t.Rows.Add(new List<string> { "Ø40", "40", "4" });               // новая строка
        t.Columns[2].Unit = "meters";                                    // единица S
        t.InsertColumn(3, new ColumnHeader { Name = "M", Spec = "other" });

        var diff = LookupDiff.Compare(t.Baseline(), t);
        // Sorting the kinds makes the check independent of the order Compare reports them in.
        var kinds = diff.Changes.Select(c => c.Kind).OrderBy(k => k).ToList();
        Assert.Equal(new[] { ChangeKind.Cell, ChangeKind.RowAdded, ChangeKind.RowRemoved, ChangeKind.ColumnAdded, ChangeKind.ColumnUnit }, kinds);
        var cell = diff.Changes.Single(c => c.Kind == ChangeKind.Cell);
        Assert.Equal(("20", "21", true), (cell.Was, cell.Now, cell.Paired));
        Assert.Contains("Ø20", cell.Where);
        Assert.Contains("ячеек изменено: 1", diff.Summary);
    }

    [Fact]
    public void ReorderedRows_AreNoChange()
    {
        var t = Saved();
        // Sorting marks the table dirty, yet Compare must report nothing, since only the row order
        // changed.
        t.SortBy(1, false);
        Assert.True(t.IsDirty);
        Assert.False(LookupDiff.Compare(t.Baseline(), t).Any);
    }
}
