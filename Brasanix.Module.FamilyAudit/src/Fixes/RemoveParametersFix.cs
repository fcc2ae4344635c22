/*
 * Removes family parameters that the user picks through ParamsWindow, but only those that
 * ParamUsage.Analyze still marks as candidates when the fix runs. The picked names are filtered
 * against that fresh analysis and then removed through the FamilyManager in repeated passes. Each
 * pass retries the names whose removal threw, until a pass removes nothing or no name is left. The
 * outcome counts removed parameters, and counts everything filtered out, missing or still blocked
 * as skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Brasanix.Core;
using Brasanix.Module.FamilyAudit.Audit;
using Brasanix.Module.FamilyAudit.Checks;
using Brasanix.Module.FamilyAudit.Ui;

namespace Brasanix.Module.FamilyAudit.Fixes
{
    /// <summary>
    /// Удаляет параметры семейства.
    /// 
    /// Apply получает всю выбранную группу сразу и удаляет её под одну транзакцию.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [BrasanixCommand(BrasanixPanel.Checks, "Лишние параметры",
        Scope = BrasanixScope.Family,
        Group = "Удалить лишнее",
        Tooltip = "Находит параметры семейства, которые не держат ни модель, ни формулы, и показывает всю картину таблицей.",
        LongDescription = "Общие параметры проекта не трогает. Таблица со столбцом «чем держится» и подтверждением. Отменяется через Ctrl+Z.",
        Icon = "param-remove",
        Order = 42)]
    [BrasanixFix("fam.fix.remove-params", "Удалить параметр",
        Description = "Удаляет из семейства параметры, которые не держат ни модель, ни формулы")]
    public class RemoveParametersFix : FamilyFixCommand
    {
        public override bool CanFix(Finding finding)
        {
            return !string.IsNullOrEmpty(finding.Get("param"));
        }

        protected override List<Finding> Pick(BrasanixFixAttribute meta, List<Finding> mine, UIApplication uiApp)
        {
            // The pick goes through ParamsWindow, titled with the fix attribute's title.
            return ParamsWindow.Pick(meta.Title, mine, uiApp);
        }

        public override FixOutcome Apply(FixContext ctx)
        {
            Document doc = ctx.Document;
            if (doc == null || !doc.IsFamilyDocument)
            {
                return FixOutcome.Fail("Исправление работает только в открытом семействе");
            }
            FamilyManager fm = doc.FamilyManager;

            AuditSettings settings = AuditSettings.Current;
            // The analysis is redone here, so a parameter that gained a use since the audit is no
            // longer flagged and is left alone. Names compare ordinally, so case matters.
            HashSet<string> flagged = new HashSet<string>(
                ParamUsage.Analyze(doc, settings).Where(u => u.Candidate).Select(u => u.Name),
                StringComparer.Ordinal);

            var names = new List<string>();
            int deleted = 0;
            int skipped = 0;
            foreach (Finding f in ctx.Findings)
            {
                string name = f.Get("param");
                if (string.IsNullOrEmpty(name))
                {
                    skipped++;
                    continue;
                }
                if (!flagged.Contains(name))
                {
                    skipped++;
                    ctx.Log("«" + name + "» больше не выглядит лишним, не удаляю");
                    continue;
                }
                names.Add(name);
            }

            // Параметр может не удалиться, пока на него ссылается другой выбранный параметр.
            // Поэтому удаляем по кругу: каждый проход пробует снова то, что не удалилось на прошлом,
            // пока за проход удаляется хоть что-то.
            while (names.Count > 0)
            {
                var blocked = new List<string>();
                var why = new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal);
                foreach (string name in names)
                {
                    // The lookup is repeated on every pass because earlier removals change the
                    // parameter list. This name match uses the current culture, unlike the ordinal
                    // filter above.
                    FamilyParameter fp = fm.GetParameters().FirstOrDefault(x =>
                        string.Equals(x.Definition?.Name, name, StringComparison.CurrentCulture));
                    // A name that no longer has a parameter is counted as skipped and is not
                    // retried.
                    if (fp == null)
                    {
                        skipped++;
                        continue;
                    }
                    try
                    {
                        fm.RemoveParameter(fp);
                        deleted++;
                        ctx.Log("удалён параметр «" + name + "»");
                    }
                    catch (Exception ex)
                    {
                        blocked.Add(name);
                        why[name] = ex.Message;
                    }
                }
                // The loop stops when every attempted name threw. Example: A and B are picked, B's
                // formula uses A, and A comes first. On pass one A throws and B is removed, so
                // pass two retries only A. If A still throws alone, blocked equals names, and A is
                // logged and skipped.
                if (blocked.Count == names.Count)
                {
                    foreach (string name in blocked)
                    {
                        skipped++;
                        ctx.Log("«" + name + "» не удалился: " + First(why[name]));
                    }
                    break; // прогресса нет вообще — повторять бессмысленно
                }
                // When no removal threw, blocked is empty and the loop ends.
                names = blocked;
            }
            return FixOutcome.Ok(deleted, skipped,
                skipped > 0 ? "часть параметров пропущена: они уже используются или их нет" : null);
        }

        /// <summary>Первая строка сообщения: она и есть причина.</summary>
        private static string First(string text)
        {
            // Example: "Cannot delete.\nDetails" gives "Cannot delete.". With no newline, or a
            // newline at position zero, the whole text comes back untrimmed, and null becomes
            // empty.
            int cut = (text ?? string.Empty).IndexOf('\n');
            return cut > 0 ? text.Substring(0, cut).Trim() : text ?? string.Empty;
        }
    }
}
