/*
 * Checks two registry rules for the audit module: a repeated id keeps its first registration, and
 * default checks are sorted by order and then by title. Both tests call
 * FamilyAuditRun.EnsureRegistered first so that the module is in the registry whichever test ran
 * before.
 */
using System.Linq;
using Brasanix.Core;
using Brasanix.Module.FamilyAudit.Audit;
using Brasanix.Module.FamilyAudit.Checks;
using Brasanix.Module.FamilyAudit.Fixes;

namespace Brasanix.Tests.FamilyAudit;

/// <summary>Правила реестра на проверках и исправлениях модуля аудита.</summary>
[Collection("global")]
public class RegistryTests
{
    [Fact]
    public void A_repeated_id_keeps_the_first_registration()
    {
        FamilyAuditRun.EnsureRegistered();
        // Registering the module assembly a second time adds nothing, so both counts are 0.
        Assert.Equal((0, 0), BrasanixRegistry.RegisterFromAssembly(typeof(CadImportCheck).Assembly));

        // These registrations reuse existing ids with different types and another module name, and
        // both must be ignored.
        BrasanixRegistry.Register(new BrasanixCheckAttribute("fam.cad.imported", "Другая"), typeof(NoTypesCheck), "Чужой.dll");
        BrasanixRegistry.Register(new BrasanixFixAttribute("fam.fix.remove-cad", "Другое"), typeof(RemoveMaterialsFix), "Чужой.dll");

        var check = Assert.Single(BrasanixRegistry.Checks, c => c.Meta.Id == "fam.cad.imported");
        Assert.Equal((typeof(CadImportCheck), "Brasanix.Module.FamilyAudit.dll"), (check.Type, check.ModuleName));
        Assert.Equal(typeof(RemoveCadFix), Assert.Single(BrasanixRegistry.Fixes, f => f.Meta.Id == "fam.fix.remove-cad").Type);
    }

    [Fact]
    public void Default_checks_come_by_order_then_title()
    {
        FamilyAuditRun.EnsureRegistered();
        var all = BrasanixRegistry.DefaultChecks;
        var orders = all.Select(c => c.Meta.Order).ToList();
        Assert.Equal(orders.OrderBy(o => o), orders);
        // Within a group that shares an order, titles must already be in current-culture order.
        foreach (var tie in all.GroupBy(c => c.Meta.Order).Where(g => g.Count() > 1))
            Assert.Equal(tie.Select(c => c.Meta.Title).OrderBy(t => t, System.StringComparer.CurrentCulture), tie.Select(c => c.Meta.Title));

        // Among the module's own checks, fam.types.none must come before fam.cad.imported and
        // fam.nested.audit must come last.
        var mine = all.Where(c => c.ModuleName == "Brasanix.Module.FamilyAudit.dll").Select(c => c.Meta.Id).ToList();
        Assert.True(mine.IndexOf("fam.types.none") < mine.IndexOf("fam.cad.imported"));
        Assert.Equal("fam.nested.audit", mine.Last());
    }
}
