/*
 * Switches the family to each named type in turn inside a rolled-back sub-transaction, reports
 * types whose geometry fails to regenerate or whose switch throws, and otherwise reports
 * differences from a snapshot taken on the starting type. Counting broken types lets the loop stop
 * early at the configured limit, and the original current type is restored afterwards.
 */
using Autodesk.Revit.DB;
using Brasanix.Core;
using Brasanix.Module.FamilyAudit.Audit;

namespace Brasanix.Module.FamilyAudit.Checks;

/// <summary>
/// Переключаемся между типами — Revit ругается, если геометрия на каком-то из них
/// не перестраивается.
/// </summary>
[BrasanixCheck("fam.flex.types", "Переключение типов",
    Scope = CheckScope.FamilyDocument,
    Severity = Severity.Warning,
    Group = "Флекс",
    Description = "Переключается на каждый тип и проверяет, перестраивается ли геометрия",
    ChangesDocument = true, Order = 140)]
public class FlexTypesCheck : IBrasanixCheck
{
    public void Run(CheckContext ctx)
    {
        var doc = ctx.Document;
        var manager = doc.FamilyManager;
        var types = manager.Types.Cast<FamilyType>().Where(t => !string.IsNullOrEmpty(t.Name)).ToList();
        // With fewer than two named types there is nothing to switch between, and the check
        // returns without any report.
        if (types.Count < 2) return;

        var saved = manager.CurrentType;
        var before = FlexSnapshot.Take(doc);
        var stopAfter = AuditSettings.Current.FlexStopAfter;
        int brokenTypes = 0;

        for (int i = 0; i < types.Count; i++)
        {
            if (ctx.IsCanceled) return;
            // With a limit of 3, the loop stops at the next type after the third failure; a limit
            // of 0 stops before the first type.
            if (brokenTypes >= stopAfter)
            {
                ctx.Report($"Флекс типов прерван: сломанных типов уже {brokenTypes}",
                    $"Проверено {i} типов из {types.Count}. " +
                    "Предел задаётся в настройках.",
                    Severity.Info);
                break;
            }

            var type = types[i];
            ctx.Step("Флекс типов: " + type.Name, i, types.Count);

            using var sub = new SubTransaction(doc);
            sub.Start();
            try
            {
                manager.CurrentType = type;
                string? failure = Flex.Regenerate(doc);
                if (failure != null)
                {
                    brokenTypes++;
                    ctx.ReportObject(type.Name,
                        "Геометрия не перестраивается на этом типе",
                        "Revit сообщил: " + failure,
                        Severity.Warning);
                    // This continue still runs the finally block, so the switch to this type is
                    // rolled back before the next one.
                    continue;
                }
                Flex.ReportDifference(ctx, type.Name, "Тип «" + type.Name + "»", before, doc, visibilityIsNews: false);
            }
            catch (Exception ex)
            {
                brokenTypes++;
                ctx.ReportObject(type.Name, "Не удалось переключиться на этот тип", ex.Message, Severity.Warning);
            }
            finally
            {
                sub.RollBack();
            }
        }

        try { manager.CurrentType = saved; } catch { }
    }
}
