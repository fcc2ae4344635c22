/*
 * Deletes the CAD import instances named by the selected findings' import-id values from the
 * family document, all in one Delete call. Each id is resolved again first. A finding whose id
 * does not parse, or no longer points to an ImportInstance, is counted as skipped and does not
 * fail the fix.
 */
using System.Collections.Generic;
using System.Globalization;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Brasanix.Core;

namespace Brasanix.Module.FamilyAudit.Fixes
{
    /// <summary>
    /// Исправление «раздутого веса»: удаление импорта CAD прямо в документе семейства.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [BrasanixCommand(BrasanixPanel.Checks, "Импортированный CAD",
        Scope = BrasanixScope.Family,
        Group = "Удалить лишнее",
        Tooltip = "Удаляет из семейства импортированную и связанную CAD-геометрию вместе с её слоями.",
        LongDescription = "Самая частая причина раздутого веса. Сначала список того, что удалится. Отменяется через Ctrl+Z.",
        Icon = "cad-remove",
        Order = 41)]
    [BrasanixFix("fam.fix.remove-cad", "Удалить CAD",
        Description = "Удаляет импортированную графику CAD из документа семейства")]
    public class RemoveCadFix : FamilyFixCommand
    {
        public override bool CanFix(Finding finding)
        {
            return !string.IsNullOrEmpty(finding.Get("import-id"));
        }

        public override FixOutcome Apply(FixContext ctx)
        {
            var ids = new List<ElementId>();
            int skipped = 0;
            foreach (Finding f in ctx.Findings)
            {
                // NumberStyles.Any with the invariant culture accepts surrounding whitespace and
                // invariant thousands separators, so "1,234" parses as 1234.
                if (!long.TryParse(f.Get("import-id"), NumberStyles.Any, CultureInfo.InvariantCulture, out long id))
                {
                    skipped++;
                    continue;
                }

                ElementId eid = RevitHelpers.ToElementId(id);
                // The type test also rejects an id that now belongs to a different kind of
                // element, not only one that was deleted.
                if (!(ctx.Document.GetElement(eid) is ImportInstance))
                {
                    skipped++;
                    ctx.Log($"под id {id} импорта CAD больше нет, не удаляю");
                    continue;
                }
                ids.Add(eid);
            }
            if (ids.Count == 0)
            {
                // When every selected import is already gone, the result is a Nothing outcome, not
                // a failure.
                return FixOutcome.Nothing("выбранных импортов CAD уже нет");
            }
            ctx.Document.Delete(ids);
            ctx.Log($"удалено импортов CAD: {ids.Count}");
            return FixOutcome.Ok(ids.Count, skipped,
                skipped > 0 ? "часть импортов пропущена: их в семействе уже нет" : null);
        }
    }
}
