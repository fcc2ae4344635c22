// Стенд-ин API хоста (Autodesk.Revit.*): не настоящий Revit, только то, что вызывает код.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class ElementId : IEquatable<ElementId>
    {
        public static readonly ElementId InvalidElementId = new ElementId(-1L);

        public ElementId(long id) { Value = id; }
        public ElementId(BuiltInCategory category) { Value = (long)category; }

        public long Value { get; }

        public bool Equals(ElementId other) => other is not null && other.Value == Value;
        public override bool Equals(object obj) => Equals(obj as ElementId);
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value.ToString();
        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
    }

    public partial class Category
    {
        /// <summary>Стенд-ин: категория по встроенному значению.</summary>
        public Category(BuiltInCategory category, string name)
        {
            Id = new ElementId((long)category);
            Name = name;
        }

        public ElementId Id { get; }
        public string Name { get; set; }
        public BuiltInCategory BuiltInCategory => (BuiltInCategory)Id.Value;
    }

    public partial class Element
    {
        private string _name;

        public Document Document { get; internal set; }
        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
        public string UniqueId { get; internal set; }
        public Category Category { get; set; }

        public virtual string Name
        {
            get => _name;
            set
            {
                string old = _name;
                _name = value;
                Document?.Undoable(() => _name = old);
            }
        }
    }

    public partial class ElementType : Element { }

    public partial class Family : Element
    {
        public bool IsInPlace { get; set; }
        public bool IsEditable { get; set; } = true;
        public Category FamilyCategory { get; set; }

        /// <summary>Стенд-ин: документ семейства, который открывает EditFamily.</summary>
        public Document FamilyDocument { get; set; }

        public ISet<ElementId> GetFamilySymbolIds() =>
            new HashSet<ElementId>(Document?.Elements.OfType<FamilySymbol>().Where(s => s.Family == this).Select(s => s.Id)
                                   ?? Enumerable.Empty<ElementId>());
    }

    public partial class FamilySymbol : ElementType
    {
        public Family Family { get; set; }
        public bool IsActive { get; private set; }

        public void Activate()
        {
            if (IsActive) return;
            IsActive = true;
            Document?.Undoable(() => IsActive = false);
        }

        public ElementType Duplicate(string name)
        {
            var copy = new FamilySymbol { Name = name, Family = Family, Category = Category };
            return Document.Add(copy);
        }
    }

    public partial class FamilyInstance : Element
    {
        public FamilySymbol Symbol { get; set; }
    }

    public partial class ElementSet : System.Collections.IEnumerable
    {
        private readonly List<Element> _items = new List<Element>();
        public int Size => _items.Count;
        public void Insert(Element e) => _items.Add(e);
        public System.Collections.IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    /// <summary>Категории выделенного, что хост даёт проверке доступности команды.</summary>
    public partial class CategorySet { }

    public enum BuiltInCategory : long
    {
        INVALID = -1,
        OST_GenericModel = -2000151,
        OST_Doors = -2000023,
        OST_Windows = -2000014,
        OST_Furniture = -2000080,
        OST_ProfileFamilies = -2003000,
        OST_DetailComponents = -2002000,
    }
}
