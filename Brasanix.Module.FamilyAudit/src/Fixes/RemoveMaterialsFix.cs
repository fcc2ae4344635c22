/*
 * Deletes the materials named by the selected findings' material-id values, after working out
 * again at apply time which material ids the family uses, through FamilyStats.UsedMaterialIds. A
 * material that became used since the audit is skipped, and so is an id that does not parse or an
 * element that no longer exists. The rest are deleted together in one call, and an exception from
 * that call becomes a failed outcome.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Brasanix.Core;
using Brasanix.Module.FamilyAudit.Audit;

namespace Brasanix.Module.FamilyAudit.Fixes
{
    /// <summary>
    /// Удаляет материалы, которые не назначены ни одной поверхности и ни одному параметру.
    /// Перед удалением перепроверяет, что материал вправду никому не нужен.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [BrasanixCommand(BrasanixPanel.Checks, "Неиспользуемые материалы",
        Scope = BrasanixScope.Family,
        Group = "Удалить лишнее",
        Tooltip = "Удаляет материалы, не назначенные ни одной поверхности и ни одному параметру.",
        LongDescription = "Материалы, привязанные к параметру материала, остаются даже если сейчас не видны.",
        Icon = "material-remove",
        Order = 43)]
    [BrasanixFix("fam.fix.remove-materials", "Удалить материал",
        Description = "Удаляет из семейства материалы, никому не назначенные")]
    public class RemoveMaterialsFix : FamilyFixCommand
    {
        public override bool CanFix(Finding finding)
        {
            return !string.IsNullOrEmpty(finding.Get("material-id"));
        }

        public override FixOutcome Apply(FixContext ctx)
        {
            // Computed once for the whole batch, before any deletion, so every finding is judged
            // against the same state.
            HashSet<long> used = FamilyStats.UsedMaterialIds(ctx.Document);
            var ids = new List<ElementId>();
            int skipped = 0;
            foreach (Finding f in ctx.Findings)
            {
                if (!long.TryParse(f.Get("material-id"), NumberStyles.Any,
                                   CultureInfo.InvariantCulture, out long id))
                {
                    skipped++;
                    continue;
                }
                // This check runs before the element lookup, so a used id is skipped and logged
                // even though the element exists.
                if (used.Contains(id))
                {
                    skipped++;
                    ctx.Log($"материал {id} уже назначен, не удаляю");
                    continue;
                }
                ElementId eid = RevitHelpers.ToElementId(id);
                if (ctx.Document.GetElement(eid) == null)
                {
                    skipped++;
                    continue; // отсутствующий материал не удалить, но и ошибкой не считается
                }
                ids.Add(eid);
            }
            if (ids.Count == 0)
            {
                return FixOutcome.Nothing("удалять нечего");
            }
            try
            {
                ctx.Document.Delete(ids);
                ctx.Log($"удалено материалов: {ids.Count}");
            }
            catch (Exception ex)
            {
                // Delete takes the whole list in one call, so an exception from it reports the fix
                // as failed with no deleted count.
                return FixOutcome.Fail("материалы не удалились: " + ex.Message);
            }
            // Example: 5 findings, one of them used and one unparsable, give 3 deleted and 2
            // skipped.
            return FixOutcome.Ok(ids.Count, skipped,
                skipped > 0 ? "часть материалов пропущена: они уже используются" : null);
        }
    }
}
