/*
 * Reads the open document's current Revit warnings, groups them by exact description text and
 * reports one finding per group, naming the elements involved and the repeat count. Groups whose
 * text the settings mark as muted are only counted and logged. Each group's severity comes from
 * SeverityOf according to the settings mode. Its subject comes from Subject, which falls back to a
 * generic label on any error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Brasanix.Core;
using Brasanix.Module.FamilyAudit.Audit;

namespace Brasanix.Module.FamilyAudit.Checks
{
    /// <summary>
    /// Предупреждения Revit открытого семейства, сгруппированные по тексту, со счётом повторов.
    /// Предупреждения из списка заглушённых в настройках не показываются.
    /// </summary>
    [BrasanixCheck("fam.warnings", "Предупреждения Revit",
        Scope = CheckScope.FamilyDocument,
        Severity = Severity.Warning,
        Group = "Предупреждения",
        Description = "Предупреждения, которые видны только при открытии семейства",
        Order = 160)]
    public class WarningsCheck : IBrasanixCheck
    {
        public void Run(CheckContext ctx)
        {
            IList<FailureMessage> warnings = ctx.Document.GetWarnings();
            if (warnings.Count == 0)
            {
                return;
            }
            AuditSettings settings = AuditSettings.Current;
            int muted = 0;
            // Grouping uses the default string comparison, so texts that differ only in case or
            // spacing form separate groups.
            foreach (var group in warnings.GroupBy(w => w.GetDescriptionText()))
            {
                if (settings.IsMutedWarning(group.Key))
                {
                    // The muted count is of individual warnings, not groups: one muted text
                    // occurring 4 times adds 4.
                    muted += group.Count();
                    continue;
                }
                int count = group.Count();
                ctx.ReportObject(
                    Subject(ctx, group),
                    group.Key,
                    count > 1 ? $"Повторяется {count} раз." : null,
                    severity: SeverityOf(group, settings.WarningsAsError));
            }
            if (muted > 0)
            {
                ctx.Log($"заглушено предупреждений по списку из настроек: {muted}");
            }
        }

        private static string Subject(CheckContext ctx, IEnumerable<FailureMessage> group)
        {
            try
            {
                // Failing element ids are merged across every warning of the group and
                // deduplicated, so the subject counts distinct elements.
                List<ElementId> ids = group.SelectMany(w => w.GetFailingElements()).Distinct().ToList();
                if (ids.Count == 0)
                {
                    return "Предупреждение Revit";
                }
                string name = RevitHelpers.SafeName(ctx.Document.GetElement(ids[0]));
                if (string.IsNullOrEmpty(name))
                {
                    name = "элемент " + RevitHelpers.IdValue(ids[0]);
                }
                // Example: three distinct ids give "<first name> и ещё 2", while one id gives just
                // the name.
                return ids.Count == 1 ? name : $"{name} и ещё {ids.Count - 1}";
            }
            catch
            {
                return "Предупреждение Revit";
            }
        }

        /// <summary>
        /// Серьёзность группы по настройке: только порча документа, ничего, либо ошибки
        /// вместе с порчей документа идут в критичное.
        /// </summary>
        private static Severity SeverityOf(IEnumerable<FailureMessage> group, WarningsAsError mode)
        {
            if (mode == WarningsAsError.FatalOnly)
            {
                bool fatal = group.Any(w => w.GetSeverity() == FailureSeverity.DocumentCorruption);
                return fatal ? Severity.Error : Severity.Warning;
            }
            if (mode == WarningsAsError.Nothing)
            {
                return Severity.Warning;
            }
            // Any other mode value lands here. Both Error and DocumentCorruption raise the group,
            // so one such warning among several plain ones makes the whole group an Error.
            bool error = group.Any(w => w.GetSeverity() == FailureSeverity.Error
                                     || w.GetSeverity() == FailureSeverity.DocumentCorruption);
            return error ? Severity.Error : Severity.Warning;
        }
    }
}
