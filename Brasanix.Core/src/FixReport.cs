/*
 * Totals of a fix run: fixed, skipped and failed counts, families reloaded, files saved, a cancel
 * flag, and free-text notes. Summary turns them into one line. Zero counters are left out, so only
 * the fixed count always appears. For example, Fixed 3 and FilesSaved 2 give "исправлено 3, файлов
 * сохранено 2".
 */
using System.Collections.Generic;

namespace Brasanix.Core
{
    /// <summary>
    /// Итог применения исправлений.
    /// </summary>
    public sealed class FixReport
    {
        public int Fixed { get; set; }
        public int Skipped { get; set; }
        public int FailedFixes { get; set; }

        public int FamiliesReloaded { get; set; }
        public int FilesSaved { get; set; }

        /// <summary>Пользователь нажал «Отмена» в середине.</summary>
        public bool Canceled { get; set; }

        /// <summary>
        /// The list itself cannot be replaced, but callers add notes to it.
        /// </summary>
        public List<string> Notes { get; } = new List<string>();

        public string Summary()
        {
            var text = $"исправлено {Fixed}";
            if (Skipped > 0)
            {
                text += $", пропущено {Skipped}";
            }
            if (FamiliesReloaded > 0)
            {
                text += $", семейств перезагружено {FamiliesReloaded}";
            }
            if (FilesSaved > 0)
            {
                text += $", файлов сохранено {FilesSaved}";
            }
            if (FailedFixes > 0)
            {
                text += $", исправлений провалилось {FailedFixes}";
            }
            if (Canceled)
            {
                // The cancel mark always comes last, after all the counters.
                text += " · ПРЕРВАНО";
            }
            return text;
        }
    }
}
