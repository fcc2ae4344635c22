// Стенд-ин API хоста (Autodesk.Revit.*): не настоящий Revit, только то, что вызывает код.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public abstract partial class ElementFilter
    {
        public abstract bool PassesFilter(Element element);
    }

    /// <summary>Выборка элементов документа; каждый фильтр сужает набор.</summary>
    public partial class FilteredElementCollector : IEnumerable<Element>
    {
        private IEnumerable<Element> _items;

        public FilteredElementCollector(Document document) { _items = document.Elements.ToList(); }

        private FilteredElementCollector Where(Func<Element, bool> test) { _items = _items.Where(test).ToList(); return this; }

        public FilteredElementCollector OfClass(Type type) => Where(type.IsInstanceOfType);
        public FilteredElementCollector OfCategory(BuiltInCategory category) => Where(e => e.Category?.Id.Value == (long)category);
        public FilteredElementCollector WhereElementIsNotElementType() => Where(e => e is not ElementType);
        public FilteredElementCollector WhereElementIsElementType() => Where(e => e is ElementType);
        public FilteredElementCollector WherePasses(ElementFilter filter) => Where(filter.PassesFilter);

        public ICollection<ElementId> ToElementIds() => _items.Select(e => e.Id).ToList();
        public int GetElementCount() => _items.Count();

        public IEnumerator<Element> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
