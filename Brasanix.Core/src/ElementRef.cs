using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Brasanix.Core
{
    /// <summary>
    /// Ссылка на место, упоминаемое в находке.
    ///
    /// <b>ElementId=-1</b> у объекта семейства: его id живёт в своём документе
    /// и в модели ничего не значит, поэтому показать его в модели нельзя
    /// (<see cref="CanShowInModel"/> = false).
    /// </summary>
    public sealed class ElementRef
    {
        public string DocumentTitle { get; set; }

        public string DocumentPath { get; set; }

        public bool InFamilyDocument { get; set; }

        public string FamilyName { get; set; }

        public string Name { get; set; }

        public string CategoryName { get; set; }

        /// <summary>
        /// -1 means no id in the model; CanShowInModel requires a value above 0.
        /// </summary>
        public long ElementId { get; set; } = -1L;

        public string UniqueId { get; set; }

        /// <summary>Жив ли документ, в котором лежит объект.</summary>
        public bool Live { get; set; }

        /// <summary>Можно ли показать объект в модели.</summary>
        public bool CanShowInModel => Live && ElementId > 0;

        public static ElementRef Of(Element element)
        {
            // A null element gives a placeholder ref, not null, so callers can set fields on it.
            if (element == null) return new ElementRef { Name = "—" };

            // Both the document title and the family-document flag come from the element's own
            // document.
            Document doc = element.Document;

            return new ElementRef
            {
                DocumentTitle = SafeTitle(doc),
                InFamilyDocument = doc != null && doc.IsFamilyDocument,
                Name = SafeName(element),
                CategoryName = element.Category?.Name,
                ElementId = IdValue(element.Id),
                UniqueId = element.UniqueId,
            };
        }

        /// <summary>
        /// Для семейства <b>в модели</b>: ссылка на сам элемент семейства с его именем.
        /// </summary>
        public static ElementRef OfFamily(Family family)
        {
            // For a Family element its own name doubles as the family name.
            ElementRef r = Of(family);
            r.FamilyName = SafeName(family);
            return r;
        }

        /// <summary>Объект, найденный внутри семейства. Своего id у него нет.</summary>
        public static ElementRef InFamily(string familyName, string objectName, string documentTitle = null)
        {
            // Without a document title the family name is used instead; ElementId stays -1.
            return new ElementRef
            {
                DocumentTitle = documentTitle ?? familyName,
                InFamilyDocument = true,
                FamilyName = familyName,
                Name = objectName,
            };
        }

        /// <summary>
        /// In a family document, its title also serves as the family name; a null document gives an
        /// empty-titled ref.
        /// </summary>
        public static ElementRef OfDocument(Document doc)
        {
            return new ElementRef
            {
                DocumentTitle = SafeTitle(doc),
                InFamilyDocument = doc != null && doc.IsFamilyDocument,
                FamilyName = doc != null && doc.IsFamilyDocument ? SafeTitle(doc) : null,
                Name = SafeTitle(doc),
            };
        }

        /// <summary>Одна строка — так факт ляжет в одну ячейку CSV и в подпись строки.</summary>
        public override string ToString()
        {
            // When family and object share a name it is printed once: "Дверь" rather than "Дверь →
            // Дверь".
            if (!string.IsNullOrEmpty(FamilyName) && !string.IsNullOrEmpty(Name) && FamilyName != Name)
                return FamilyName + " → " + Name;

            // Falls back step by step down to "—", so it never returns null.
            return Name ?? FamilyName ?? DocumentTitle ?? "—";
        }

        // -------------------------------------------------------------------

        // ElementId.Value, не IntegerValue: последнее устарело.
        private static long IdValue(ElementId id)
            => id == null ? -1L : id.Value;

        private static string SafeName(Element element)
        {
            // Element.Name умеет кинуть на не до конца собранном элементе.
            try { return element?.Name; }
            catch { return null; }
        }

        private static string SafeTitle(Document doc)
        {
            // The title getter may throw on a closed document; null is returned then.
            try { return doc?.Title; }
            catch { return null; }
        }
    }
}
