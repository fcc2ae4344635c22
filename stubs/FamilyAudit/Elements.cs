// Стенд-ин API хоста (Autodesk.Revit.*): не настоящий Revit, только то, что вызывает код.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum BuiltInParameter
    {
        INVALID = -1,
        MATERIAL_ID_PARAM = -1001,
        FAMILY_SHARED = -1002,
        FAMILY_HOSTING_INPLACE = -1003,
    }

    /// <summary>Встроенный параметр элемента: значение и привязка к параметру семейства.</summary>
    public partial class Parameter
    {
        private object _value;

        internal Parameter(Element element, BuiltInParameter id, StorageType storage, object value)
        {
            Element = element;
            Id = id;
            StorageType = storage;
            _value = value;
        }

        public Element Element { get; }
        public BuiltInParameter Id { get; }
        public StorageType StorageType { get; }

        /// <summary>Параметр семейства, к которому привязан этот параметр (FamilyManager.Associate...).</summary>
        internal FamilyParameter Associated;

        public int AsInteger() => _value is int i ? i : 0;
        public ElementId AsElementId() => _value as ElementId ?? ElementId.InvalidElementId;

        public bool Set(ElementId value) => Put(StorageType.ElementId, value);

        private bool Put(StorageType storage, object value)
        {
            if (storage != StorageType) throw new ArgumentException("Тип значения не подходит параметру " + Id);
            object old = _value;
            _value = value;
            Element.Document?.Undoable(() => _value = old);
            return true;
        }
    }

    public partial class ParameterSet : IEnumerable
    {
        private readonly List<Parameter> _items;
        internal ParameterSet(IEnumerable<Parameter> items) { _items = items.ToList(); }
        public int Size => _items.Count;
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public partial class Element
    {
        private Dictionary<BuiltInParameter, Parameter> _builtIn;

        /// <summary>Встроенный параметр; у элемента есть только те, что положены его классу (см. Declared).</summary>
        public Parameter get_Parameter(BuiltInParameter id)
        {
            _builtIn ??= Declared().ToDictionary(p => p.Id);
            return _builtIn.TryGetValue(id, out var p) ? p : null;
        }

        /// <summary>
        /// Only forms and families get built-in parameters here, and only these three. In Revit
        /// every element carries many more, so here any other id gives null from get_Parameter.
        /// </summary>
        private IEnumerable<Parameter> Declared()
        {
            if (this is GenericForm)
                yield return new Parameter(this, BuiltInParameter.MATERIAL_ID_PARAM, StorageType.ElementId, ElementId.InvalidElementId);
            if (this is Family family)
            {
                yield return new Parameter(this, BuiltInParameter.FAMILY_SHARED, StorageType.Integer, 0);
                yield return new Parameter(this, BuiltInParameter.FAMILY_HOSTING_INPLACE, StorageType.Integer, family.IsInPlace ? 1 : 0);
            }
        }

        /// <summary>Стенд-ин: своих материалов у элемента — материал его параметра; покраски стенд-ин не знает.</summary>
        public ICollection<ElementId> GetMaterialIds(bool returnPaintMaterials)
        {
            var result = new List<ElementId>();
            if (returnPaintMaterials) return result;
            var own = get_Parameter(BuiltInParameter.MATERIAL_ID_PARAM)?.AsElementId();
            if (own != null && own != ElementId.InvalidElementId) result.Add(own);
            return result;
        }
    }

    public partial class ImportInstance : Element
    {
        public bool IsLinked { get; set; }
    }

    public partial class FamilyElementVisibility
    {
        public bool IsShownInCoarse { get; set; } = true;
        public bool IsShownInMedium { get; set; } = true;
        public bool IsShownInFine { get; set; } = true;
    }

    /// <summary>Форма семейства (выдавливание, сдвиг...): видимость и материал.</summary>
    public partial class GenericForm : Element
    {
        private FamilyElementVisibility _visibility = new FamilyElementVisibility();

        public bool Visible { get; set; } = true;
        public FamilyElementVisibility GetVisibility() => _visibility;

        public void SetVisibility(FamilyElementVisibility visibility)
        {
            var old = _visibility;
            _visibility = visibility;
            Document?.Undoable(() => _visibility = old);
        }
    }

    public partial class Material : Element { }

    public partial class ReferencePlane : Element { }

    /// <summary>Размер; в семействе его подписывают параметром (меткой).</summary>
    public partial class Dimension : Element
    {
        public FamilyParameter FamilyLabel { get; set; }

        /// <summary>Стенд-ин: короче этого геометрия между опорами не сходится (см. Document.Regenerate).</summary>
        public double Minimum { get; set; }
    }

    /// <summary>Массив; число элементов подписывают параметром.</summary>
    public partial class BaseArray : Element
    {
        public FamilyParameter Label { get; set; }
    }

    public enum CategoryType { Invalid, Model, Annotation, Internal, AnalyticalModel }

    public partial class Category
    {
        /// <summary>
        /// Settable here; in Revit Category.CategoryType is read-only.
        /// </summary>
        public CategoryType CategoryType { get; set; } = CategoryType.Model;
        public CategoryNameMap SubCategories { get; } = new CategoryNameMap();
        public Material Material { get; set; }
    }

    public partial class CategoryNameMap : IEnumerable
    {
        private readonly SortedDictionary<string, Category> _items = new SortedDictionary<string, Category>(StringComparer.Ordinal);
        public int Size => _items.Count;
        public IEnumerator GetEnumerator() => _items.Values.ToList().GetEnumerator();
    }

    public enum FamilyPlacementType
    {
        OneLevelBased, OneLevelBasedHosted, TwoLevelsBased, ViewBased, WorkPlaneBased,
        CurveBased, CurveBasedDetail, CurveDrivenStructural, Adaptive, Invalid
    }

    public partial class Family
    {
        /// <summary>
        /// Settable here; in Revit Family.FamilyPlacementType is read-only and comes from the
        /// family template.
        /// </summary>
        public FamilyPlacementType FamilyPlacementType { get; set; } = FamilyPlacementType.OneLevelBased;
    }
}
