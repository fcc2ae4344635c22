/*
 * Revit external command that records a usage hit, then passes the running application to the
 * family audit run and reports Cancelled when that run returns false, Succeeded otherwise.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Brasanix.Core;
using Brasanix.Module.FamilyAudit.Audit;

namespace Brasanix.Module.FamilyAudit;

[Transaction(TransactionMode.Manual)]
[BrasanixCommand(BrasanixPanel.Audit, "Проверить семейство",
    Scope = BrasanixScope.Family,
    Tooltip = "Прогоняет 17 проверок по открытому семейству: имена, типы, параметры, геометрия, флекс.",
    LongDescription = "Ничего не меняет в файле — только показывает находки. Исправления выбираются в окне. Работает в редакторе семейств.",
    Icon = "family-check",
    Order = 40)]
public class FamilyAuditCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        BrasanixUsage.Hit("family-audit");
        // When commandData is null, the null-conditional passes null to the audit run instead of
        // throwing.
        if (!FamilyAuditRun.Execute(commandData?.Application))
            return Result.Cancelled;
        return Result.Succeeded;
    }
}
