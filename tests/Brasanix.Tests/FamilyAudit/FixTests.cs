/*
 * Runs each fix through FixRunner on the findings of the check it belongs to, then reruns that
 * check to confirm it reports nothing. Every test builds its own Fam, which registers the module's
 * checks and fixes and sets up a family document as the active one. The last test checks that each
 * ribbon fix resolves to exactly one check and that no fix link of the module is broken. Tests in
 * the "global" collection run one after another, which matters because they share the static
 * registry.
 */
using System.Linq;
using Autodesk.Revit.DB;
using Brasanix.Core;
using Brasanix.Module.FamilyAudit.Checks;

namespace Brasanix.Tests.FamilyAudit;

/// <summary>Исправления через FixRunner по находкам своих проверок; после них проверка молчит.</summary>
[Collection("global")]
public class FixTests
{
    [Fact]
    public void Remove_cad_deletes_every_import()
    {
        var f = new Fam();
        f.Doc.Add(new ImportInstance { Name = "а.dwg" });
        f.Doc.Add(new ImportInstance { Name = "б.dwg" });

        // Fam.Fix passes every finding of the check to FixRunner, so two imports give Fixed 2 with
        // nothing skipped or failed.
        var report = f.Fix("fam.cad.imported");
        Assert.Equal((2, 0, 0), (report.Fixed, report.Skipped, report.FailedFixes));
        Assert.Empty(f.Doc.Elements.OfType<ImportInstance>());
        Assert.Empty(f.Find("fam.cad.imported"));
    }

    [Fact]
    public void Remove_materials_deletes_only_what_is_still_unused()
    {
        var f = new Fam();
        var steel = f.Doc.Add(new Material { Name = "Сталь" });
        var wood = f.Doc.Add(new Material { Name = "Дерево" });
        // The findings are taken before the document changes, so at this point both materials are
        // reported as unused.
        var findings = f.Find("fam.materials.unused");
        // Между аудитом и исправлением дерево назначили форме — его исправление не трогает.
        f.Doc.Add(new GenericForm()).get_Parameter(BuiltInParameter.MATERIAL_ID_PARAM).Set(wood.Id);

        // The expected (1, 1) means steel is deleted, while wood, now referenced by the form's
        // material, is counted as skipped rather than failed.
        var report = new FixRunner(f.App).Apply(findings, null);
        Assert.Equal((1, 1), (report.Fixed, report.Skipped));
        Assert.Null(f.Doc.GetElement(steel.Id));
        Assert.NotNull(f.Doc.GetElement(wood.Id));
        Assert.Empty(f.Find("fam.materials.unused"));
    }

    [Fact]
    public void Remove_parameters_deletes_a_chain_in_passes()
    {
        var f = new Fam();
        var a = f.Length("А");
        f.Length("Б");
        f.Length("Нужный");
        f.Doc.Add(new Dimension { FamilyLabel = f.Fm.get_Parameter("Нужный") });
        // А depends on Б through its formula and Нужный is held by a dimension label, so only А is
        // free at first; deleting it frees Б, giving Fixed 2 with Нужный left alone.
        f.Fm.SetFormula(a, "Б + 1");

        var report = f.Fix("fam.params.unused");
        Assert.Equal(2, report.Fixed);
        Assert.Equal(new[] { "Нужный" }, f.Fm.GetParameters().Select(p => p.Definition.Name));
        Assert.Empty(f.Find("fam.params.unused"));
    }

    [Fact]
    public void Ribbon_fixes_find_their_checks_in_the_registry()
    {
        new Fam();
        // Assert.Single fails if a fix id is linked from no check or from several checks.
        foreach (var (fix, check) in new[]
                 {
                     ("fam.fix.remove-cad", "fam.cad.imported"),
                     ("fam.fix.remove-params", "fam.params.unused"),
                     ("fam.fix.remove-materials", "fam.materials.unused"),
                 })
        {
            Assert.Equal(check, Assert.Single(BrasanixRegistry.ChecksForFix(fix)).Meta.Id);
            Assert.NotNull(BrasanixRegistry.FindFix(fix));
        }
        // An unknown fix id yields an empty list rather than an exception.
        Assert.Empty(BrasanixRegistry.ChecksForFix("fam.fix.нет-такого"));
        Assert.DoesNotContain(BrasanixRegistry.BrokenFixLinks(), l => l.StartsWith("fam."));
    }
}
