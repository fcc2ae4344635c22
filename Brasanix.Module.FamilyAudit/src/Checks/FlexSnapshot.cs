/*
 * Records a family document's warning texts and the visibility of its generic forms, so a check
 * can change something, regenerate, and report only what the regeneration introduced. The expected
 * order is FlexSnapshot.Take before the change, then Flex.Regenerate, then Flex.ReportDifference,
 * which takes the second snapshot itself and compares the two. An error while reading either part
 * is swallowed, and that part stays empty instead of aborting the check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Brasanix.Core;

namespace Brasanix.Module.FamilyAudit.Checks
{
    /// <summary>
    /// Снимок документа перед семейными опытами проверок: тексты предупреждений и видимость форм,
    /// чтобы после пересборки сравнить с ним.
    /// </summary>
    internal sealed class FlexSnapshot
    {
        /// <summary>
        /// Holds distinct warning texts only, so a warning whose text already existed before does
        /// not count as new, even if it now occurs more often.
        /// </summary>
        private readonly HashSet<string> _warnings;
        /// <summary>
        /// Form visibility, keyed by the numeric element id from RevitHelpers.IdValue.
        /// </summary>
        private readonly Dictionary<long, bool> _visible;

        private FlexSnapshot(HashSet<string> warnings, Dictionary<long, bool> visible)
        {
            _warnings = warnings;
            _visible = visible;
        }

        public static FlexSnapshot Take(Document doc)
        {
            var warnings = new HashSet<string>(StringComparer.CurrentCulture);
            try
            {
                foreach (FailureMessage w in doc.GetWarnings())
                {
                    // A null description is stored as an empty string, so the set never holds
                    // null.
                    warnings.Add(w.GetDescriptionText() ?? string.Empty);
                }
            }
            catch
            {
            }
            var visible = new Dictionary<long, bool>();
            try
            {
                foreach (GenericForm form in new FilteredElementCollector(doc).OfClass(typeof(GenericForm)).Cast<GenericForm>())
                {
                    try
                    {
                        // A form whose visibility cannot be read is left out and so never counts
                        // as a change.
                        visible[RevitHelpers.IdValue(form.Id)] = form.Visible;
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
            return new FlexSnapshot(warnings, visible);
        }

        /// <summary>Предупреждения, которых не было до пересборки.</summary>
        public List<string> NewWarningsAgainst(FlexSnapshot before)
        {
            return _warnings.Where(w => !before._warnings.Contains(w)).ToList();
        }

        /// <summary>Сколько форм поменяли видимость на пересборке.</summary>
        public int VisibilityChangesAgainst(FlexSnapshot before)
        {
            int n = 0;
            foreach (KeyValuePair<long, bool> pair in _visible)
            {
                bool was;
                // Only forms present in both snapshots are compared, so forms created or deleted
                // by the regeneration are ignored. Example: before {7: true, 9: true} and after
                // {7: false, 9: true, 12: false} give 1.
                if (before._visible.TryGetValue(pair.Key, out was) && was != pair.Value)
                {
                    n++;
                }
            }
            return n;
        }
    }

    /// <summary>
    /// Общее для семейных опытов: пересборка и запись того, чего не было до неё.
    /// </summary>
    internal static class Flex
    {
        /// <summary>Пересобрать документ. Возвращает текст ошибки или null.</summary>
        public static string Regenerate(Document doc)
        {
            try
            {
                doc.Regenerate();
                return null;
            }
            catch (Exception ex)
            {
                // A regeneration failure becomes a returned message instead of an exception, and
                // the caller decides how to report it.
                return ex.Message;
            }
        }

        /// <summary>
        /// Записывает то, что появилось после пересборки: предупреждения и, по желанию, смену видимости форм.
        /// </summary>
        public static void ReportDifference(CheckContext ctx, string subject, string what,
                                            FlexSnapshot before, Document doc, bool visibilityIsNews = true)
        {
            FlexSnapshot after = FlexSnapshot.Take(doc);
            // When visibilityIsNews is false, visibility changes are not reported at all and only
            // new warnings are.
            if (visibilityIsNews)
            {
                int changed = after.VisibilityChangesAgainst(before);
                if (changed > 0)
                {
                    ctx.ReportObject(subject,
                        $"Геометрия меняет видимость: форм затронуто {changed}",
                        what + ". Обычно это формула видимости, которая на крайнем значении даёт «нет», и деталь молча исчезает.",
                        Severity.Error);
                }
            }
            List<string> fresh = after.NewWarningsAgainst(before);
            if (fresh.Count > 0)
            {
                // Only the first three new warning texts are quoted; the heading carries the full
                // count.
                ctx.ReportObject(subject,
                    $"Появляются предупреждения, которых не было: {fresh.Count}",
                    what + ". " + string.Join("; ", fresh.Take(3)),
                    Severity.Warning);
            }
        }
    }
}
