using System;
using System.Collections.Generic;
using System.Linq;
using Brasanix.Core;

namespace Brasanix.Module.FamilyAudit.Fixes
{
    /// <summary>
    /// Кладёт верное имя в буфер обмена. Переименование файла семейства изнутри Revit интерфейсом
    /// не предусмотрено: файл «сохраняется как», и переименованием занимается последующая команда.
    /// Лишь бы пользователь не перепечатывал имя с ошибками и не делал опечаток в кириллице.
    /// </summary>
    [BrasanixFix("fam.fix.copy-name", "Скопировать имя",
        Description = "Кладёт верное имя в буфер обмена — переименование файла за «Сохранить как»",
        Transactional = false)]
    public class CopyNameFix : IBrasanixFix
    {
        /// <summary>
        /// Only findings that carry a ready clean-name qualify; a null finding is treated as not
        /// fixable rather than throwing.
        /// </summary>
        public bool CanFix(Finding finding)
        {
            return !string.IsNullOrEmpty(finding?.Get("clean-name"));
        }

        public FixOutcome Apply(FixContext ctx)
        {
            // Одинаковые имена кладутся один раз, по строке на имя, в порядке находок.
            List<string> names = ctx.Findings
                .Select(f => f.Get("clean-name"))
                .Where(n => !string.IsNullOrEmpty(n))
                .Distinct()
                .ToList();
            // Reached when every selected finding lacks a clean-name, so nothing would go to the
            // clipboard.
            if (names.Count == 0)
            {
                return FixOutcome.Fail("Готового имени в находке нет");
            }

            string text = string.Join(Environment.NewLine, names);
            try
            {
                // The second argument keeps the text on the clipboard after the application exits.
                // The call throws when another process holds the clipboard, which is reported as a
                // failure rather than crashing the fix.
                System.Windows.Clipboard.SetDataObject(text, true);
            }
            catch (Exception ex)
            {
                ctx.Log("буфер обмена занят: " + ex.Message);
                return FixOutcome.Fail("Буфер обмена занят другим приложением, попробуй ещё раз");
            }

            ctx.Log("в буфер положено имён: " + names.Count);
            // One name gets the "Save As, then paste" hint; several names are one per line, e.g.
            // three distinct names give "3 names".
            string message = names.Count == 1
                ? "Имя в буфере. Дальше «Сохранить как» и вставить."
                : $"В буфере {names.Count} имён, по одному на строку.";
            return FixOutcome.Ok(names.Count, 0, message);
        }
    }
}
