/*
 * Carries what a fix needs while it works: the target document, the UI application, the findings
 * it was given and, for family-level work, the family. Only code in this assembly can create it.
 * The fix metadata is kept only to prefix log lines, and Resolve maps a finding back to an element
 * in Document.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Brasanix.Core
{
    /// <summary>
    /// Всё, что передаётся исправлению: документ, элементы с находками и данные проверки.
    /// </summary>
    public sealed class FixContext
    {
        private readonly BrasanixFixAttribute _meta;

        internal FixContext(BrasanixFixAttribute meta, Document doc, UIApplication uiApp,
                            IReadOnlyList<Finding> findings, Family family)
        {
            _meta = meta;
            Document = doc;
            UiApp = uiApp;
            Findings = findings;
            Family = family;
        }

        public Document Document { get; }
        public UIApplication UiApp { get; }
        public IReadOnlyList<Finding> Findings { get; }

        /// <summary>Для проверок уровня семейства; иначе null.</summary>
        public Family Family { get; }

        /// <summary>
        /// True only when there is a document and it can be modified at that moment, that is, a
        /// transaction is open on it.
        /// </summary>
        public bool InTransaction => Document != null && Document.IsModifiable;

        /// <summary>
        /// Each log line is prefixed with the fix id, so lines from different fixes can be told
        /// apart.
        /// </summary>
        public void Log(string message) => BrasanixLog.Write("fix " + _meta.Id + ": " + message);

        /// <summary>
        /// Находит элемент по находке: сначала по UniqueId, затем по ElementId.
        /// </summary>
        public Element Resolve(Finding finding)
        {
            // A null finding, a finding without a target, or a missing document gives null rather
            // than an exception.
            if (finding?.Target == null || Document == null)
            {
                return null;
            }
            try
            {
                // UniqueId is tried first. If it is empty or matches nothing, the numeric
                // ElementId is tried next.
                if (!string.IsNullOrEmpty(finding.Target.UniqueId))
                {
                    var byUid = Document.GetElement(finding.Target.UniqueId);
                    if (byUid != null)
                    {
                        return byUid;
                    }
                }
                // An id of zero or less is not looked up, and null comes back.
                if (finding.Target.ElementId > 0)
                {
                    var id = new ElementId(finding.Target.ElementId);
                    return Document.GetElement(id);
                }
            }
            catch
            {
                // Элемент удалён или из другого документа.
            }
            // Any exception during lookup is swallowed and also ends here as null.
            return null;
        }
    }
}
