using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Brasanix.Core
{
    /// <summary>
    /// То, что получает проверка. Она только <b>сообщает</b> о находках —
    /// описание проверки, важность и исправление по умолчанию подставляются сами.
    /// </summary>
    public sealed class CheckContext
    {
        /// <summary>
        /// Metadata of the check being run; every finding takes its id, title, group, default
        /// severity and default fix from here.
        /// </summary>
        private readonly BrasanixCheckAttribute _meta;
        /// <summary>
        /// Shared list owned by the run; this context only appends to it and never reads or clears
        /// it.
        /// </summary>
        private readonly List<Finding> _sink;
        private readonly IRunProgress _progress;

        /// <summary>
        /// Progress may be null; Step and IsCanceled then do nothing and report "not canceled".
        /// </summary>
        internal CheckContext(
            BrasanixCheckAttribute meta,
            List<Finding> sink,
            Document doc,
            UIApplication uiApp,
            Family family,
            string familyName,
            IRunProgress progress = null)
        {
            _meta = meta;
            _sink = sink;
            _progress = progress;

            Document = doc;
            UiApp = uiApp;
            Family = family;
            FamilyName = familyName;
        }

        /// <summary>
        /// Документ проверяемого объекта: либо модель, либо открытый документ семейства.
        /// </summary>
        public Document Document { get; }

        public UIApplication UiApp { get; }

        /// <summary>Проверяемое семейство, если проход идёт по семействам.</summary>
        public Family Family { get; }

        public string FamilyName { get; }

        /// <summary>Сейчас открыт документ семейства, а не модель.</summary>
        public bool IsFamilyDocument => Document != null && Document.IsFamilyDocument;

        // ------------------------------------------------------------------

        /// <summary>Сколько находок доложила проверка.</summary>
        public int Reported { get; private set; }

        /// <summary>
        /// Finding about the whole current document, with no specific element attached.
        /// </summary>
        public void Report(string message, string details = null, Severity? severity = null,
            string fix = null, IDictionary<string, string> data = null)
        {
            // Без конкретного элемента находка всё равно помнит, где она:
            // документ — модель, семейство — в котором открыт.
            ElementRef target = IsFamilyDocument
                ? ElementRef.InFamily(FamilyName ?? SafeTitle(), FamilyName ?? SafeTitle(), SafeTitle())
                : ElementRef.OfDocument(Document);

            // In a family document the family name falls back to the document title when
            // FamilyName is null.
            Add(target, message, details, severity, fix, data);
        }

        /// <summary>
        /// An element from the family document has an id that means nothing in the model, so its
        /// ref has no family name of its own; the context's name is filled in.
        /// </summary>
        public void Report(Element element, string message, string details = null,
            Severity? severity = null, string fix = null, IDictionary<string, string> data = null)
        {
            // A null element still yields a ref, named "—", so the finding is never dropped.
            ElementRef target = ElementRef.Of(element);

            // Имя семейства у элемента может быть пустым — подставляется из контекста.
            if (string.IsNullOrEmpty(target.FamilyName))
                target.FamilyName = FamilyName;

            Add(target, message, details, severity, fix, data);
        }

        /// <summary>
        /// Для объекта внутри семейства, у которого нет <see cref="Element"/>
        /// (материал, стиль и т. п.): находка помечается именем объекта.
        /// </summary>
        public void ReportObject(string objectName, string message, string details = null,
            Severity? severity = null, string fix = null, IDictionary<string, string> data = null)
        {
            // No element id here, so ElementId stays -1 and the finding can never be shown in the
            // model.
            ElementRef target = ElementRef.InFamily(FamilyName ?? SafeTitle(), objectName, SafeTitle());
            Add(target, message, details, severity, fix, data);
        }

        /// <summary>
        /// Когда место находки проверка собрала сама. Без места находка
        /// относится к текущему документу.
        /// </summary>
        public void Report(ElementRef target, string message, string details = null,
            Severity? severity = null, string fix = null, IDictionary<string, string> data = null)
        {
            // A null target falls back to the current document rather than leaving the finding
            // without a place.
            Add(target ?? ElementRef.OfDocument(Document), message, details, severity, fix, data);
        }

        private void Add(ElementRef target, string message, string details, Severity? severity,
            string fix, IDictionary<string, string> data)
        {
            // An explicit severity or fix overrides the attribute default; passing null keeps the
            // default.
            _sink.Add(new Finding
            {
                CheckId = _meta.Id,
                CheckTitle = _meta.Title,
                Group = _meta.Group,
                Severity = severity ?? _meta.Severity,
                Message = message,
                Details = details,
                Target = target,
                FixId = fix ?? _meta.Fix,
                Data = data,
            });
            // Counts only this check's reports, not the total in the shared list.
            Reported++;
        }

        // ------------------------------------------------------------------

        /// <summary>Запись в журнал с id проверки.</summary>
        public void Log(string message)
        {
            // The check id prefix lets log lines from different checks be told apart.
            BrasanixLog.Write("check " + _meta.Id + ": " + message);
        }

        /// <summary>Сообщить о ходе работы.</summary>
        public void Step(string stage, int done = 0, int total = 0)
        {
            // Progress reporting goes to UI code; any exception from it is swallowed.
            try { _progress?.Report(stage, done, total); }
            catch { /* сообщение о ходе работы не должно уронить проверку */ }
        }

        /// <summary>
        /// Запрошена ли отмена прогона. Прерваться проверка обязана сама.
        /// </summary>
        public bool IsCanceled
        {
            // A failing progress source counts as "not canceled", so the check keeps running.
            get { try { return _progress?.IsCanceled ?? false; } catch { return false; } }
        }

        /// <summary>
        /// Returns instances only; element types are excluded. The collector is lazy and reads the
        /// document when enumerated.
        /// </summary>
        public IEnumerable<Element> OfCategory(BuiltInCategory category)
        {
            return new FilteredElementCollector(Document)
                .OfCategory(category)
                .WhereElementIsNotElementType();
        }

        public IEnumerable<Family> Families()
        {
            // Copied into a list so the collector is not iterated again by the caller.
            var list = new List<Family>();
            foreach (Element e in new FilteredElementCollector(Document).OfClass(typeof(Family)))
                if (e is Family f) list.Add(f);
            return list;
        }

        /// <summary>
        /// Builds Finding.Data for one or two keys; a null key2 means one entry only, and a
        /// repeated key overwrites the first value.
        /// </summary>
        public static IDictionary<string, string> With(string key, string value, string key2 = null, string value2 = null)
        {
            var d = new Dictionary<string, string> { [key] = value };
            if (key2 != null) d[key2] = value2;
            return d;
        }

        /// <summary>
        /// Reading the title can throw on a closing or invalid document; null is returned then.
        /// </summary>
        private string SafeTitle()
        {
            try { return Document?.Title; }
            catch { return null; }
        }
    }
}
