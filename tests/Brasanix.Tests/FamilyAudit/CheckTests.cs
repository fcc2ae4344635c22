/*
 * Runs the family-audit checks one check id at a time against families built in memory, and
 * asserts both what each reports and that it goes silent once the cause is removed. Several tests
 * change the shared AuditSettings.Current and restore the old value in finally, which together
 * with the global collection keeps changes from leaking into other tests. Checks that read the
 * disk get temporary files in the temp folder, which are deleted afterwards.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Brasanix.Core;
using Brasanix.Module.FamilyAudit.Audit;

namespace Brasanix.Tests.FamilyAudit;

/// <summary>Каждая проверка аудита через CheckRunner: находит своё и молчит на чистом семействе.</summary>
[Collection("global")]
public class CheckTests
{
    /// <summary>
    /// Options must list exactly this module's checks ordered by Meta.Order; a family with a CAD
    /// import and no types must give a no-types error and a fixable import finding, with no check
    /// failing.
    /// </summary>
    [Fact]
    public void Audit_options_run_every_family_check_of_the_module_on_the_open_family()
    {
        var f = new Fam();
        f.Doc.Add(new ImportInstance { Name = "план.dwg" });

        var options = FamilyAuditRun.Options();
        var mine = BrasanixRegistry.Checks.Where(c => c.ModuleName == "Brasanix.Module.FamilyAudit.dll").ToList();
        Assert.Equal(17, mine.Count); // столько обещает подсказка команды
        Assert.Equal(mine.OrderBy(c => c.Meta.Order).Select(c => c.Meta.Id), options.CheckIds);

        // The runner works on the application holding the family, and ChecksRun must equal the
        // module's check count.
        var report = new CheckRunner(f.App).Run(options);
        Assert.Equal(mine.Count, report.ChecksRun);
        Assert.Empty(report.Failures);
        Assert.Contains(report.Findings, x => x.CheckId == "fam.types.none" && x.Severity == Severity.Error);
        Assert.Contains(report.Findings, x => x.CheckId == "fam.cad.imported" && x.Fixable);
    }

    [Fact]
    public void No_types_is_reported_until_a_named_type_exists()
    {
        var f = new Fam();
        Assert.Equal("В семействе не создано ни одного типа", Assert.Single(f.Find("fam.types.none")).Message);
        // Any named type clears the finding.
        f.Type("600х1200");
        Assert.Empty(f.Find("fam.types.none"));
    }

    [Fact]
    public void Duplicate_types_follow_the_comparison_mode()
    {
        var f = new Fam();
        var w = f.Length("Ширина");
        var note = f.Text("Примечание");
        f.Type("Б", (w, 2));
        f.Fm.Set(note, "правое");
        f.Type("А", (w, 2));
        f.Fm.Set(note, "левое");
        var s = AuditSettings.Current;
        // The mode is a global setting, so it is saved here and put back in finally even when an
        // assert fails.
        var mode = s.DuplicateTypes;
        try
        {
            // По всем параметрам тексты разные — дубликатов нет; по размерным — совпадают.
            Assert.Empty(f.Find("fam.types.duplicate"));
            s.DuplicateTypes = DuplicateTypesMode.SizeOnly;
            var dup = Assert.Single(f.Find("fam.types.duplicate"));
            // The pair is named in sorted order, А before Б, although Б was created first.
            Assert.Equal("А · Б", dup.Target.Name);
            // Set changes only the current type, so the widths become 3 and 2 and the pair no
            // longer matches.
            f.Fm.Set(w, 3.0);
            Assert.Empty(f.Find("fam.types.duplicate"));
        }
        finally { s.DuplicateTypes = mode; }
    }

    [Fact]
    public void Unused_parameters_are_those_nothing_holds()
    {
        var f = new Fam();
        var w = f.Length("Ширина");
        var h = f.Length("Высота");
        f.Length("ADSK_Толщина");
        var shared = f.Length("Общий");
        shared.IsShared = true;
        f.Length("Лишний");
        var filled = f.Length("Заполненный");
        f.Doc.Add(new Dimension { FamilyLabel = w });
        f.Doc.Add(new BaseArray { Label = f.Fm.AddParameter("Количество", GroupTypeId.Geometry, SpecTypeId.Int.Integer, false) });
        f.Type("А", (filled, 1));
        f.Fm.SetFormula(w, "Высота * 2");

        // Ширина is held by a dimension, Высота by the formula of Ширина and Количество by an
        // array, and ADSK_Толщина and the shared Общий are not reported either, so only Лишний and
        // Заполненный remain; the one with a value in type А is marked not sure with 0.
        var found = f.Find("fam.params.unused");
        Assert.Equal(new[] { "Лишний", "Заполненный" }, found.Select(x => x.Get("param")));
        Assert.Equal(new[] { "1", "0" }, found.Select(x => x.Get("sure")));
        Assert.All(found, x => Assert.Equal("fam.fix.remove-params", x.FixId));
    }

    [Fact]
    public void Shared_parameters_are_matched_against_the_shared_parameter_file()
    {
        var f = new Fam();
        Guid good = Guid.NewGuid(), known = Guid.NewGuid();
        string file = Path.Combine(Path.GetTempPath(), "фоп-" + Guid.NewGuid() + ".txt");
        File.WriteAllLines(file, new[]
        {
            "*PARAM\tGUID\tNAME\tDATATYPE",
            $"PARAM\t{good}\tADSK_Размер_Ширина\tLENGTH\t\t1",
            $"PARAM\t{known}\tADSK_Марка\tTEXT\t\t1",
        });
        void Shared(string name, Guid guid, ForgeTypeId spec)
        {
            var p = f.Fm.AddParameter(name, GroupTypeId.Data, spec, false);
            p.IsShared = true;
            p.GUID = guid;
        }
        var s = AuditSettings.Current;
        var files = s.SharedParameterFiles;
        try
        {
            Shared("ADSK_Размер_Ширина", good, SpecTypeId.Length);
            // With no shared parameter file configured nothing is compared; with the file, the
            // GUID of ADSK_Размер_Ширина matches its line, so still nothing.
            Assert.Empty(f.Find("fam.params.shared-guid"));
            s.SharedParameterFiles = new() { file };
            Assert.Empty(f.Find("fam.params.shared-guid"));

            Shared("ADSK_Марка", Guid.NewGuid(), SpecTypeId.String.Text);
            Shared("Чужой", Guid.NewGuid(), SpecTypeId.String.Text);
            // ADSK_Марка is in the file under another GUID and gives an error; Чужой is in no file
            // at all and gets its own message.
            var found = f.Find("fam.params.shared-guid");
            Assert.Equal(2, found.Count);
            Assert.Equal(Severity.Error, found.Single(x => x.Target.Name == "ADSK_Марка").Severity);
            Assert.Equal("Общего параметра нет ни в одном ФОП", found.Single(x => x.Target.Name == "Чужой").Message);
        }
        finally
        {
            s.SharedParameterFiles = files;
            File.Delete(file);
        }
    }

    [Fact]
    public void Cad_imports_are_reported_with_their_id()
    {
        var f = new Fam();
        // A family without imports gives nothing; a linked import gets the linked wording and its
        // element id under import-id.
        Assert.Empty(f.Find("fam.cad.imported"));
        var cad = f.Doc.Add(new ImportInstance { Name = "узел.dwg", IsLinked = true });
        var found = Assert.Single(f.Find("fam.cad.imported"));
        Assert.Equal("Связанный файл CAD внутри семейства", found.Message);
        Assert.Equal(cad.Id.Value.ToString(), found.Get("import-id"));
    }

    [Fact]
    public void Form_material_must_be_led_out_to_a_family_parameter()
    {
        var f = new Fam();
        var form = f.Doc.Add(new GenericForm { Name = "Выдавливание" });
        var found = Assert.Single(f.Find("fam.geometry.material"));
        Assert.Equal("Материал стоит «По категории» и не выведен в параметр", found.Message);

        var material = f.Fm.AddParameter("Материал", GroupTypeId.Materials, SpecTypeId.Reference.Material, false);
        // Leading the form's material parameter out to a family material parameter clears the
        // finding.
        f.Fm.AssociateElementParameterToFamilyParameter(form.get_Parameter(BuiltInParameter.MATERIAL_ID_PARAM), material);
        Assert.Empty(f.Find("fam.geometry.material"));
    }

    [Fact]
    public void Unused_materials_skip_assigned_ones_and_template_exceptions()
    {
        var f = new Fam();
        var steel = f.Doc.Add(new Material { Name = "Сталь" });
        f.Doc.Add(new Material { Name = "По умолчанию" });
        var glass = f.Doc.Add(new Material { Name = "Стекло матовое" });
        var form = f.Doc.Add(new GenericForm());
        form.get_Parameter(BuiltInParameter.MATERIAL_ID_PARAM).Set(glass.Id);

        // Only Сталь is reported: Стекло матовое is on the form and По умолчанию is not reported
        // here.
        var found = Assert.Single(f.Find("fam.materials.unused"));
        Assert.Equal(steel.Id.Value.ToString(), found.Get("material-id"));

        form.get_Parameter(BuiltInParameter.MATERIAL_ID_PARAM).Set(steel.Id);
        var p = f.Fm.AddParameter("Остекление", GroupTypeId.Materials, SpecTypeId.Reference.Material, false);
        f.Type("А");
        // Glass now counts as used only through a type's parameter value, and steel through the
        // form, so nothing is left.
        f.Fm.Set(p, glass.Id);
        Assert.Empty(f.Find("fam.materials.unused"));
    }

    [Fact]
    public void Detail_level_is_reported_when_no_form_is_ever_hidden()
    {
        var f = new Fam();
        Assert.Empty(f.Find("fam.geometry.detail-level"));
        f.Doc.Add(new GenericForm());
        var frame = f.Doc.Add(new GenericForm());
        // No forms means nothing to report; with two forms all visible, the message states the
        // count.
        Assert.Equal("Все 2 форм видны на всех уровнях детализации", Assert.Single(f.Find("fam.geometry.detail-level")).Message);

        // Hiding one form in coarse detail is enough to clear it.
        frame.SetVisibility(new FamilyElementVisibility { IsShownInCoarse = false });
        Assert.Empty(f.Find("fam.geometry.detail-level"));
    }

    [Fact]
    public void Flex_types_finds_the_type_whose_geometry_fails_and_leaves_the_family_as_it_was()
    {
        var f = new Fam();
        var w = f.Length("Ширина");
        f.Doc.Add(new Dimension { FamilyLabel = w });
        f.Type("Узкий", (w, 1));
        var wide = f.Type("Широкий", (w, 2));
        Assert.Empty(f.Find("fam.flex.types"));

        f.Type("Нулевой", (w, 0));
        // The current type is set to Широкий before the check, so the last assert can prove the
        // check puts the current type back after its run.
        f.Fm.CurrentType = wide;
        var found = Assert.Single(f.Find("fam.flex.types"));
        Assert.Equal("Нулевой", found.Target.Name);
        Assert.Equal("Геометрия не перестраивается на этом типе", found.Message);
        Assert.Same(wide, f.Fm.CurrentType);
    }

    [Fact]
    public void Flex_parameters_reports_a_value_the_geometry_cannot_take_and_rolls_it_back()
    {
        var f = new Fam();
        var w = f.Length("Ширина");
        var dim = f.Doc.Add(new Dimension { FamilyLabel = w });
        var type = f.Type("А", (w, 2));

        // Чистое семейство даёт только сводку флекса.
        var summary = Assert.Single(f.Find("fam.flex.params"));
        // A family with no problem still gets one Info summary, so broken values are picked out by
        // Warning severity.
        Assert.Equal(Severity.Info, summary.Severity);

        dim.Minimum = 1.5; // ×0.5 даёт 1 — короче, чем сходится геометрия
        var broken = f.Find("fam.flex.params").Where(x => x.Severity == Severity.Warning).ToList();
        Assert.Equal("Геометрия не перестраивается при этом значении", Assert.Single(broken).Message);
        // The width tried during the check is rolled back, leaving type А at 2.
        Assert.Equal(2, type.AsDouble(w));
    }

    [Fact]
    public void Warnings_are_grouped_by_text_raised_by_severity_and_muted_by_settings()
    {
        var f = new Fam();
        Assert.Empty(f.Find("fam.warnings"));
        var line = f.Doc.Add(new ReferencePlane { Name = "Центр" });
        f.Doc.AddWarning(new FailureMessage(FailureSeverity.Warning, "Линии слегка не параллельны", line.Id));
        f.Doc.AddWarning(new FailureMessage(FailureSeverity.Warning, "Линии слегка не параллельны", line.Id));
        f.Doc.AddWarning(new FailureMessage(FailureSeverity.Error, "Ограничения не выполняются"));

        var found = f.Find("fam.warnings");
        var lines = found.Single(x => x.Message == "Линии слегка не параллельны");
        // Two identical warnings merge into one finding that names the element and counts the
        // repeats; the error-level message keeps Error severity.
        Assert.Equal(("Центр", "Повторяется 2 раз.", Severity.Warning), (lines.Target.Name, lines.Details, lines.Severity));
        Assert.Equal(Severity.Error, found.Single(x => x.Message == "Ограничения не выполняются").Severity);

        var s = AuditSettings.Current;
        var muted = s.MutedWarnings;
        try
        {
            // Muted entries match part of the text and ignore case, so ограничения silences
            // Ограничения не выполняются.
            s.MutedWarnings = new() { "не параллельны", "ограничения" };
            Assert.Empty(f.Find("fam.warnings"));
        }
        finally { s.MutedWarnings = muted; }
    }

    [Fact]
    public void File_size_is_compared_with_the_threshold()
    {
        var f = new Fam();
        string file = Path.Combine(Path.GetTempPath(), "окно-" + Guid.NewGuid() + ".rfa");
        File.WriteAllBytes(file, new byte[20 * 1024]);
        f.Doc.PathName = file;
        var s = AuditSettings.Current;
        var limit = s.MaxFileSizeMb;
        try
        {
            Assert.Empty(f.Find("fam.file.oversize"));
            // The 20 KB file passes the default threshold; 0.01 MB is about 10 KB, so now it is
            // reported.
            s.MaxFileSizeMb = 0.01;
            Assert.StartsWith("Файл тяжелее порога", Assert.Single(f.Find("fam.file.oversize")).Message);
        }
        finally
        {
            s.MaxFileSizeMb = limit;
            File.Delete(file);
        }
    }

    [Fact]
    public void Nested_families_are_opened_and_reported_unplaced_or_with_cad_inside()
    {
        var f = new Fam();
        var model = new Category(BuiltInCategory.OST_GenericModel, "Обобщенные модели");
        Family Nested(string name)
        {
            var family = f.Doc.Add(new Family { Name = name, FamilyCategory = model });
            family.FamilyDocument = Document.NewFamily(name);
            return family;
        }
        void Place(Family family) =>
            f.Doc.Add(new FamilyInstance { Symbol = f.Doc.Add(new FamilySymbol { Name = "Тип", Family = family }) });

        var frame = Nested("Рама");
        Place(frame);
        // A nested family that is placed and holds no CAD gives nothing.
        Assert.Empty(f.Find("fam.nested.audit"));

        frame.FamilyDocument.Add(new ImportInstance());
        Nested("Заготовка");
        // Now Рама holds one import and Заготовка is loaded but never placed: two findings, each
        // named host → nested, the host family being Окно.
        var found = f.Find("fam.nested.audit");
        Assert.Equal(2, found.Count);
        Assert.Equal("CAD внутри вложенного: импортов 1", found.Single(x => x.Target.Name == "Окно → Рама").Message);
        Assert.Equal("Вложенное загружено, но ни разу не размещено", found.Single(x => x.Target.Name == "Окно → Заготовка").Message);
    }

    [Fact]
    public void Passport_counts_what_the_family_holds()
    {
        var f = new Fam();
        var w = f.Length("Ширина");
        f.Length("Высота").IsShared = true;
        f.Fm.SetFormula(w, "Высота * 2");
        f.Type("А");
        f.Type("Б");
        var steel = f.Doc.Add(new Material { Name = "Сталь" });
        f.Doc.Add(new Material { Name = "Лишний" });
        f.Doc.Add(new GenericForm()).get_Parameter(BuiltInParameter.MATERIAL_ID_PARAM).Set(steel.Id);
        f.Doc.Add(new ImportInstance());
        f.Doc.Add(new ReferencePlane());
        f.Doc.AddWarning(new FailureMessage(FailureSeverity.Warning, "Линии слегка не параллельны"));
        string file = Path.Combine(Path.GetTempPath(), "окно-" + Guid.NewGuid() + ".rfa");
        File.WriteAllBytes(file, new byte[3000]);
        f.Doc.PathName = file;
        try
        {
            var s = FamilyStats.Collect(f.Doc);
            // Parameters count Ширина and Высота; Высота counts once as shared, and Ширина's
            // formula counts once; of the two materials only steel on the form is used.
            Assert.Equal(("Окно", 2, 2, 1, 1), (s.FamilyName, s.Types, s.Parameters, s.SharedParameters, s.Formulas));
            Assert.Equal((2, 1, 1, 1, 1), (s.Materials, s.MaterialsUsed, s.CadImports, s.ReferencePlanes, s.Warnings));
            // 3000 bytes read as 2 КБ, so the size is not rounded up.
            Assert.Equal(("2 КБ", "2025", true), (s.FileSizeText, s.SavedInVersion, s.SavedInCurrentVersion));
        }
        finally { File.Delete(file); }
    }
}
