/*
 * Round-trips the audit settings file and parses shared parameter files. The first test saves the
 * raw bytes of the settings file and the Current object, then restores both in finally, because
 * Save writes the shared file and replaces AuditSettings.Current. The second test writes a
 * temporary shared parameter file with good and bad rows and loads it alongside a blank path and a
 * missing one.
 */
using System;
using System.IO;
using Brasanix.Core;
using Brasanix.Module.FamilyAudit.Audit;

namespace Brasanix.Tests.FamilyAudit;

/// <summary>Файл настроек аудита и чтение ФОП.</summary>
[Collection("global")]
public class SettingsTests
{
    [Fact]
    public void Settings_survive_save_and_load_with_overrides_and_disabled_checks()
    {
        string path = AuditSettings.FilePath;
        byte[] before = File.Exists(path) ? File.ReadAllBytes(path) : null;
        var current = AuditSettings.Current;
        try
        {
            var s = new AuditSettings { MaxNameLength = 40, FlexMultiplier1 = 0.25, DuplicateTypes = DuplicateTypesMode.ExceptText };
            // Paths that contain a comma and Cyrillic letters must come back unchanged.
            s.SharedParameterFiles = new() { @"C:\ФОП, общий\КР.txt", @"D:\АР.txt" };
            s.SetSeverity("fam.cad.imported", Severity.Error);
            s.SetSeverity("fam.warnings", Severity.Info);
            // A severity set to null must load back as null, not as some default.
            s.SetSeverity("fam.types.none", null);
            s.SetEnabled("fam.flex.params", false);
            // The same id in a different case makes a single entry: ids compare without case, and
            // the spelling kept is the last one set, as DisabledChecks shows.
            s.SetEnabled("FAM.FLEX.PARAMS", false);
            s.Save();
            // Save makes the saved object the current one.
            Assert.Same(s, AuditSettings.Current);

            var back = AuditSettings.Load();
            Assert.Equal((40, 0.25, DuplicateTypesMode.ExceptText), (back.MaxNameLength, back.FlexMultiplier1, back.DuplicateTypes));
            Assert.Equal(s.SharedParameterFiles, back.SharedParameterFiles);
            Assert.Equal(Severity.Error, back.SeverityOf("FAM.CAD.IMPORTED"));
            Assert.Equal(Severity.Info, back.SeverityOf("fam.warnings"));
            Assert.Null(back.SeverityOf("fam.types.none"));
            Assert.Equal(new[] { "FAM.FLEX.PARAMS" }, back.DisabledChecks);
            Assert.False(back.IsEnabled("fam.flex.params"));
            Assert.DoesNotContain("fam.flex.params", back.FamilyCheckIds());
        }
        finally
        {
            // Saving the old object makes it current again; the file bytes are then put back, or
            // the file is deleted if it did not exist before.
            current.Save();
            if (before == null) File.Delete(path); else File.WriteAllBytes(path, before);
        }
    }

    [Fact]
    public void Shared_parameter_file_gives_definitions_and_problems()
    {
        string file = Path.Combine(Path.GetTempPath(), "фоп-" + Guid.NewGuid() + ".txt");
        var a = Guid.NewGuid();
        File.WriteAllLines(file, new[]
        {
            "# This is a Revit shared parameter file.",
            "*META\tVERSION\tMINVERSION",
            "META\t2\t1",
            "*GROUP\tID\tNAME",
            "GROUP\t1\tADSK",
            "*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP",
            $"PARAM\t{a}\tADSK_Масса\tMASS\t\t1",
            $"PARAM\t{Guid.NewGuid()}\tadsk_масса\tTEXT\t\t1",
            "PARAM\tне-гуид\tПлохой\tTEXT\t\t1",
            "PARAM\tкоротко",
        });
        try
        {
            // The padded path is read after trimming and the blank one is skipped, while the
            // missing one produces the only problem, so Files is 1.
            var catalog = SharedParameterFiles.Load(new[] { " " + file, "", file + ".нет" });
            // Count is 2 because the row with a bad GUID and the short row are dropped without a
            // problem, while the two valid rows are kept even though their names differ only in
            // case.
            Assert.Equal((2, 1), (catalog.Count, catalog.Files));
            Assert.Equal(("ADSK_Масса", "MASS"), (catalog.ByGuid[a].Name, catalog.ByGuid[a].DataType));
            // ByName ignores case, so both mass rows are listed under the upper-case key.
            Assert.Equal(2, catalog.ByName["ADSK_МАССА"].Count);
            Assert.StartsWith("ФОП не найден", Assert.Single(catalog.Problems));
        }
        finally { File.Delete(file); }
    }
}
