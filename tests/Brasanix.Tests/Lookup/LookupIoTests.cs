/*
 * Builds families whose size tables are imported from CSV, then checks two things. LookupIo.Read
 * must return them as tables with parsed column headers and tidied numbers. LookupIo.Apply must
 * write edits, renames, new tables and deletions, and report a refused table or a transaction that
 * Revit rolled back. Each test builds its own document through WithTables, so tests share no
 * document state.
 */
using System.Text;
using Autodesk.Revit.DB;
using Brasanix.Module.Lookup.Engine;

namespace Brasanix.Tests.Lookup;

/// <summary>Таблицы семейства: запись в стенд-ин из CSV, чтение и запись через LookupIo.</summary>
public class LookupIoTests
{
    /// <summary>
    /// The header row starts with an empty cell for the row label, followed by typed headers. The
    /// quoted cell holds a comma. The values 20.000 and 25.50 check that Read trims trailing zeros
    /// to 20 and 25.5.
    /// </summary>
    const string Pipes = ",D##length##millimeters,Марка##other##\r\nØ20,20.000,\"лёгкая, ГОСТ\"\r\nØ25,25.50,A\r\n";

    internal static Document NewFamily() => Document.NewFamily("Семейство");

    /// <summary>
    /// Creates a family and writes each CSV to a temporary folder with a UTF-8 BOM. Each file is
    /// imported, inside one transaction, as a size table named after the file. The folder is
    /// deleted afterwards, so the family holds the only copy, and a failed import fails the test at
    /// once.
    /// </summary>
    static Document WithTables(params (string Name, string Csv)[] tables)
    {
        var doc = NewFamily();
        var dir = Directory.CreateTempSubdirectory("brasanix-lookup-").FullName;
        using (var tx = new Transaction(doc, "таблицы"))
        {
            tx.Start();
            // The manager has to be created for the family before GetFamilySizeTableManager can
            // return it.
            FamilySizeTableManager.CreateFamilySizeTableManager(doc, doc.OwnerFamily.Id);
            var mgr = FamilySizeTableManager.GetFamilySizeTableManager(doc, doc.OwnerFamily.Id);
            foreach (var (name, csv) in tables)
            {
                var path = Path.Combine(dir, name + ".csv");
                File.WriteAllText(path, csv, new UTF8Encoding(true));
                Assert.True(mgr.ImportSizeTable(doc, path, new FamilySizeTableErrorInfo()));
            }
            tx.Commit();
        }
        Directory.Delete(dir, true);
        return doc;
    }

    [Fact]
    public void Read_GivesTablesWithTypedHeadersAndTidyNumbers()
    {
        var snap = LookupIo.Read(WithTables(("Трубы-чтение", Pipes)));

        var t = Assert.Single(snap.Tables);
        Assert.Equal(new[] { "", "D##length##millimeters", "Марка##other##" }, t.Columns.Select(c => c.Raw));
        Assert.Equal((true, false), (t.Columns[1].Numeric, t.Columns[2].Numeric));
        Assert.Equal(new[] { "Ø20", "20", "лёгкая, ГОСТ" }, t.Rows[0]);
        Assert.Equal("25.5", t.Rows[1][1]);
        Assert.Equal(("Трубы-чтение", false), (t.OriginalName, t.IsDirty));
        Assert.Null(snap.Note);
    }

    [Fact]
    public void Read_RebuildsHeadersFromApi_WhenTheExportSplitsThem()
    {
        // The quoted header contains a comma, so splitting the exported text on commas would cut
        // it in two. Read is expected to take the headers from the API instead and say so in Note.
        var snap = LookupIo.Read(WithTables(("Опоры-чтение", ",\"Вид, исп.##other##\",H##length##meters\r\nО1,a,1.5\r\n")));

        var t = Assert.Single(snap.Tables);
        Assert.Equal(new[] { "", "Вид, исп.##other##", "H##length##meters" }, t.Columns.Select(c => c.Raw));
        Assert.Equal(new[] { "О1", "a", "1.5" }, t.Rows[0]);
        Assert.Contains("восстановлены по API", snap.Note);
    }

    [Fact]
    public void Apply_WritesChangedRenamedNewAndDeleted_AndReportsRefused()
    {
        var doc = WithTables(("A", Pipes), ("B", Pipes), ("C", Pipes));
        var snap = LookupIo.Read(doc);
        // A gets a cell change and a new first header, B only a new name, and C is marked deleted.
        // Added is a fresh table, while refused gets a header with no type part, which Apply must
        // reject.
        var a = snap.Tables.Single(t => t.Name == "A"); a.Rows[0][1] = "99"; a.Columns[0] = ColumnHeader.Parse("Типоразмер");
        var b = snap.Tables.Single(t => t.Name == "B"); b.Name = "B2";
        var c = snap.Tables.Single(t => t.Name == "C"); c.Deleted = true;
        var added = LookupTable.NewEmpty("Новая");
        var refused = LookupTable.NewEmpty("Плохая");
        refused.Columns[1] = ColumnHeader.Parse("Без типа");

        var res = LookupIo.Apply(doc, new List<LookupTable> { a, b, c, added, refused });

        // The three writes are A, B2 and Новая, and the one removal is C. The refused table does
        // not roll back the others.
        Assert.Equal((3, 1, false), (res.Written, res.Removed, res.RolledBack));
        var fail = Assert.Single(res.Failed);
        Assert.Equal("Плохая", fail.Name);
        Assert.Contains("«Без типа»", fail.Reason);
        Assert.True(res.Bad);
        Assert.Contains("Не принято 1", res.Summary);
        Assert.Empty(res.Warnings);

        var back = LookupIo.Read(doc).Tables;
        Assert.Equal(new[] { "A", "B2", "Новая" }, back.Select(t => t.Name).OrderBy(n => n, StringComparer.Ordinal));
        Assert.Equal("99", back.Single(t => t.Name == "A").Rows[0][1]);
        // NewEmpty seeds a single row, the label Строка 1 with 0 in its value column, and that row
        // survives the round trip.
        Assert.Equal(new[] { "Строка 1", "0" }, back.Single(t => t.Name == "Новая").Rows.Single());
    }

    [Fact]
    public void Apply_RolledBackByRevit_LeavesTheFamilyAsItWas()
    {
        var doc = WithTables(("R", Pipes));
        var t = LookupIo.Read(doc).Tables.Single();
        t.Rows[0][1] = "99";
        // Both failures are posted before Apply. The error makes Revit roll back the write, so
        // nothing is written, and the summary quotes the error but not the warning.
        doc.PostFailure(FailureSeverity.Warning, "мелочь");
        doc.PostFailure(FailureSeverity.Error, "Ограничения не выполняются");

        var res = LookupIo.Apply(doc, new List<LookupTable> { t });

        Assert.Equal((true, 0), (res.RolledBack, res.Written));
        Assert.Contains("Ограничения не выполняются", res.Summary);
        Assert.DoesNotContain("мелочь", res.Summary);
        // Reading again shows the original 20, not the edited 99.
        Assert.Equal("20", LookupIo.Read(doc).Tables.Single().Rows[0][1]);
    }
}
