/*
 * Checks the plain-text outputs of a run: how run options describe their target and limits, the
 * one-line summary of a report, and its CSV export.
 */
using System;
using Brasanix.Core;

namespace Brasanix.Tests.Core;

public class ReportTests
{
    [Theory]
    [InlineData(RunTarget.ActiveDocument, null, false, 0, false, "активный документ")]
    [InlineData(RunTarget.FamilyFolder, null, false, 0, false, "папка —")]
    [InlineData(RunTarget.FamilyFolder, "C:\\Семейства", true, 20, true,
                "папка C:\\Семейства с подпапками, с отбором семейств, не больше 20 семейств")]
    public void Describe_tells_target_and_limits(RunTarget target, string folder, bool sub, int max, bool filter, string expected)
    {
        // MaxFamilies of 0 adds no limit to the text, and a null folder prints as a dash.
        var options = new RunOptions { Target = target, FolderPath = folder, IncludeSubfolders = sub, MaxFamilies = max };
        if (filter) options.FamilyFilter = _ => true;
        Assert.Equal(expected, options.Describe());
    }

    /// <summary>
    /// Started equals Finished, so every summary reports a duration of 0 s.
    /// </summary>
    static CheckReport Report()
    {
        var now = new DateTime(2026, 1, 1, 10, 0, 0);
        return new CheckReport { Started = now, Finished = now };
    }

    static Finding F(Severity s, string check, string message = "m") => new() { Severity = s, CheckId = check, CheckTitle = check, Message = message };

    [Fact]
    public void Summary_counts_severities_failures_and_cancel()
    {
        var empty = Report();
        Assert.Equal("находок нет · проверок 0 · 0 с", empty.Summary());

        var r = Report();
        r.ChecksRun = 3;
        r.FamiliesOpened = 2;
        r.Findings.Add(F(Severity.Error, "a"));
        r.Findings.Add(F(Severity.Error, "b"));
        r.Findings.Add(F(Severity.Info, "c"));
        r.Failures.Add(new CheckFailure { CheckId = "d", Error = "x" });
        r.Canceled = true;
        // Errors come before info items; the failure count and the cancel mark are appended only
        // when present, as the empty report shows.
        Assert.Equal("ошибок 2, к сведению 1 · проверок 3, семейств открыто 2 · 0 с · проверок упало 1 · ПРЕРВАНО", r.Summary());
    }

    [Fact]
    public void Csv_orders_by_severity_and_keeps_every_value_in_its_cell()
    {
        var r = Report();
        r.Findings.Add(F(Severity.Info, "b", "просто"));
        r.Findings.Add(new Finding
        {
            Severity = Severity.Error, CheckId = "a", CheckTitle = "Имена", Group = "Типы",
            Message = "a;b\nc \"d\"", FixId = "fix.names",
            Target = new ElementRef { DocumentTitle = "Док", FamilyName = "Дверь", Name = "Тип 1", CategoryName = "Двери", ElementId = 42 },
        });
        r.Failures.Add(new CheckFailure { CheckId = "c", DocumentTitle = "Док", Error = "упала" });

        // The first line tells spreadsheet programs the separator; one header of 11 columns
        // follows, then findings with errors ahead of info regardless of insertion order, then
        // failures marked СБОЙ.
        var lines = r.ToCsv().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);

        Assert.Equal("sep=;", lines[0]);
        Assert.Equal(11, lines[1].Split(';').Length);
        // In the message the semicolon becomes a comma and the line break a space, then the cell
        // is quoted with its inner quotes doubled, which keeps all 11 cells apart.
        Assert.Equal("Ошибка;Имена;Типы;Док;Дверь;Тип 1;Двери;42;\"a,b c \"\"d\"\"\";;fix.names", lines[2]);
        Assert.Equal("К сведению;b;;;;;;;просто;;", lines[3]);
        Assert.Equal("СБОЙ;c;;Док;;;;;упала;;", lines[4]);
        Assert.Equal(5, lines.Length);
    }
}
