/*
 * Renames family types to cleaned names. Findings are grouped by their type value, Target derives
 * a target name per group, and the matching FamilyType is made current and renamed through the
 * FamilyManager. The type that was current at the start is restored at the end. Counters advance
 * by the number of findings in a group, not by types. A group whose type is gone but whose target
 * name already exists counts as renamed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Brasanix.Core;
using Brasanix.Module.FamilyAudit.Checks;

namespace Brasanix.Module.FamilyAudit.Fixes
{
    /// <summary>
    /// Переименовывает типы семейства.
    /// 
    /// Целевое имя берётся из правил rename-rule, собранных проверкой имён во время аудита,
    /// а если их нет — из готового clean-name.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [BrasanixFix("fam.fix.rename-types", "Переименовать типы",
        Description = "Убирает из имён типов лишние пробелы и подменённую кириллицу")]
    public class RenameTypesFix : FamilyFixCommand
    {
        public override bool CanFix(Finding finding)
        {
            return !string.IsNullOrEmpty(finding.Get("clean-name"))
                && !string.IsNullOrEmpty(finding.Get("type"));
        }

        public override FixOutcome Apply(FixContext ctx)
        {
            Document doc = ctx.Document;
            if (doc == null || !doc.IsFamilyDocument)
            {
                return FixOutcome.Fail("Исправление работает только в открытом семействе");
            }
            FamilyManager fm = doc.FamilyManager;
            // Saved because RenameCurrentType acts only on the current type, which the loop
            // switches for each group.
            FamilyType original = fm.CurrentType;

            int renamed = 0;
            int skipped = 0;
            foreach (var group in ctx.Findings.GroupBy(
                f => f.Get("type"), StringComparer.Ordinal))
            {
                string oldName = group.Key;
                string newName = Target(group.ToList());
                // A group with no type, no target, or a target equal to the old name is skipped
                // whole.
                if (string.IsNullOrEmpty(oldName) || string.IsNullOrEmpty(newName) || newName == oldName)
                {
                    skipped += group.Count();
                    continue;
                }

                // Type names match ordinally, so a type that differs only in case is not found.
                FamilyType type = fm.Types.Cast<FamilyType>().FirstOrDefault(
                    t => string.Equals(t.Name, oldName, StringComparison.Ordinal));
                if (type == null)
                {
                    // Типа со старым именем нет: если уже есть тип с новым, переименование прошло раньше.
                    bool taken = fm.Types.Cast<FamilyType>().Any(
                        t => string.Equals(t.Name, newName, StringComparison.Ordinal));
                    // This lets a repeat run over the same findings report success instead of
                    // skipping.
                    if (taken)
                    {
                        renamed += group.Count();
                        ctx.Log($"«{oldName}» уже переименован в «{newName}»");
                    }
                    else
                    {
                        skipped += group.Count();
                    }
                    continue;
                }

                try
                {
                    fm.CurrentType = type;
                    fm.RenameCurrentType(newName);
                    // Example: two findings on the same type both add to renamed, giving 2 for a
                    // single rename.
                    renamed += group.Count();
                    ctx.Log($"«{oldName}» → «{newName}» " +
                            $"(правил применено: {group.Count()})");
                }
                catch (Exception ex)
                {
                    // A rename that throws is logged with its message and the group is skipped;
                    // the loop goes on with the next type.
                    skipped += group.Count();
                    ctx.Log($"«{oldName}» → «{newName}» не вышло: {ex.Message}");
                }
            }

            // Вернуть тип, который был текущим до переименований.
            try
            {
                if (original != null)
                {
                    fm.CurrentType = original;
                }
            }
            catch
            {
                // Не вышло вернуть — на результат не влияет.
            }
            string message = skipped > 0
                ? "часть имён занята или типов уже нет — подробности в логе"
                : null;
            return FixOutcome.Ok(renamed, skipped, message);
        }

        /// <summary>
        /// Целевое имя для типа: результат правил rename-rule проверки имён,
        /// а если правил нет — очищенное clean-name.
        /// </summary>
        private static string Target(IList<Finding> findings)
        {
            // The old name is the first non-empty type value; within one group every finding
            // shares the same key.
            string oldName = findings.Select(f => f.Get("type")).FirstOrDefault(
                n => !string.IsNullOrEmpty(n));
            if (string.IsNullOrEmpty(oldName))
            {
                return null;
            }

            // Distinct rule strings from every finding of the group go together to
            // Names.ApplyRules, along with the old name.
            var rules = findings.Select(f => f.Get("rename-rule"))
                .Where(r => !string.IsNullOrEmpty(r)).Distinct().ToList();
            // When rules exist, clean-name is ignored even if it is present.
            if (rules.Count == 0)
            {
                // Правил нет — берём готовое очищенное имя.
                return findings.Select(f => f.Get("clean-name"))
                    .FirstOrDefault(n => !string.IsNullOrEmpty(n));
            }
            return Names.ApplyRules(oldName, rules);
        }
    }
}
