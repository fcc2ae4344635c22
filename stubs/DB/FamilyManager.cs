// Стенд-ин API хоста (Autodesk.Revit.*): не настоящий Revit, только то, что вызывает код.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum StorageType { None, Integer, Double, String, ElementId }

    public partial class Definition
    {
        private readonly ForgeTypeId _spec;
        private readonly ForgeTypeId _group;

        /// <summary>
        /// Definition can be built directly here, unlike Revit, where Definition is abstract and
        /// instances come from the family or a shared parameter file.
        /// </summary>
        public Definition(string name, ForgeTypeId spec, ForgeTypeId group)
        {
            Name = name;
            _spec = spec;
            _group = group;
        }

        public string Name { get; internal set; }
        public ForgeTypeId GetDataType() => _spec;
        public ForgeTypeId GetGroupTypeId() => _group;
    }

    public partial class FamilyParameter
    {
        internal FamilyParameter(Definition definition, bool isInstance)
        {
            Definition = definition;
            IsInstance = isInstance;
            StorageType = StorageOf(definition.GetDataType());
            Id = Document.NewId();
        }

        public Definition Definition { get; }
        public StorageType StorageType { get; }
        public ElementId Id { get; }
        /// <summary>
        /// IsInstance has a public setter in this stub. In Revit it is read-only and is changed
        /// through FamilyManager.MakeInstance and MakeType.
        /// </summary>
        public bool IsInstance { get; set; }
        public string Formula { get; internal set; }
        public bool IsDeterminedByFormula => !string.IsNullOrEmpty(Formula);
        public bool CanAssignFormula => !IsReporting;

        // Стенд-ин: признаки, которые в Revit задаются при создании параметра.
        public bool IsReadOnly { get; set; }
        public bool IsReporting { get; set; }
        public bool IsShared { get; set; }
        public Guid GUID { get; set; }

        internal static StorageType StorageOf(ForgeTypeId spec)
        {
            string id = spec?.TypeId ?? string.Empty;
            if (id.Contains("spec.bool-") || id.Contains("spec.int64-")) return StorageType.Integer;
            if (id.Contains("spec.string-")) return StorageType.String;
            if (id.Contains("spec.reference")) return StorageType.ElementId;
            return StorageType.Double;
        }
    }

    public partial class FamilyType
    {
        internal readonly Dictionary<FamilyParameter, object> Values = new Dictionary<FamilyParameter, object>();
        internal FamilyManager Manager;

        public string Name { get; internal set; }

        public bool HasValue(FamilyParameter p) => p != null && Values.ContainsKey(p);

        public double? AsDouble(FamilyParameter p) =>
            p?.StorageType == StorageType.Double ? (Values.TryGetValue(p, out var v) ? (double)v : 0.0) : null;

        public int? AsInteger(FamilyParameter p) =>
            p?.StorageType == StorageType.Integer ? (Values.TryGetValue(p, out var v) ? (int)v : 0) : null;

        public string AsString(FamilyParameter p) =>
            p?.StorageType == StorageType.String && Values.TryGetValue(p, out var v) ? (string)v : null;

        public ElementId AsElementId(FamilyParameter p) =>
            p?.StorageType == StorageType.ElementId && Values.TryGetValue(p, out var v) ? (ElementId)v : ElementId.InvalidElementId;

        /// <summary>Значение в единицах документа, без символа единицы.</summary>
        public string AsValueString(FamilyParameter p)
        {
            if (p == null) return null;
            switch (p.StorageType)
            {
                case StorageType.Double:
                    var spec = p.Definition.GetDataType();
                    var unit = Manager?.Document.GetUnits().GetFormatOptions(spec).GetUnitTypeId();
                    double value = AsDouble(p) ?? 0;
                    if (unit != null && !unit.Empty()) value = UnitUtils.ConvertFromInternalUnits(value, unit);
                    return Math.Round(value, 2).ToString("0.##", CultureInfo.CurrentCulture);
                case StorageType.Integer:
                    int i = AsInteger(p) ?? 0;
                    if (p.Definition.GetDataType() == SpecTypeId.Boolean.YesNo) return i != 0 ? "Да" : "Нет";
                    return i.ToString(CultureInfo.CurrentCulture);
                case StorageType.String:
                    return AsString(p);
                case StorageType.ElementId:
                    var id = AsElementId(p);
                    return Manager?.Document.GetElement(id)?.Name ?? string.Empty;
            }
            return null;
        }
    }

    public partial class FamilyTypeSet : System.Collections.IEnumerable
    {
        private readonly List<FamilyType> _types;
        internal FamilyTypeSet(List<FamilyType> types) { _types = types; }
        public int Size => _types.Count;
        public bool IsEmpty => _types.Count == 0;
        public System.Collections.IEnumerator GetEnumerator() => _types.ToList().GetEnumerator();
    }

    /// <summary>Параметры, типы, значения и формулы семейства; каждое изменение откатывается транзакцией.</summary>
    public partial class FamilyManager
    {
        private readonly List<FamilyParameter> _parameters = new List<FamilyParameter>();
        private readonly List<FamilyType> _types = new List<FamilyType>();
        private FamilyType _current;

        internal FamilyManager(Document document) { Document = document; }

        internal Document Document { get; }

        public FamilyTypeSet Types => new FamilyTypeSet(_types);
        public IList<FamilyParameter> GetParameters() => _parameters.ToList();

        public FamilyType CurrentType
        {
            get => _current;
            set
            {
                if (value == null || !_types.Contains(value)) throw new ArgumentException("Типа нет в семействе");
                var old = _current;
                _current = value;
                Document.Undoable(() => _current = old);
            }
        }

        public FamilyParameter get_Parameter(string name) => _parameters.FirstOrDefault(p => p.Definition.Name == name);

        public FamilyParameter AddParameter(string name, ForgeTypeId groupTypeId, ForgeTypeId specTypeId, bool isInstance)
        {
            if (string.IsNullOrWhiteSpace(name) || get_Parameter(name) != null)
                throw new ArgumentException("Параметр с именем «" + name + "» уже есть или имя пустое");
            var p = new FamilyParameter(new Definition(name, specTypeId, groupTypeId), isInstance);
            _parameters.Add(p);
            Document.Undoable(() => _parameters.Remove(p));
            return p;
        }

        public void RemoveParameter(FamilyParameter p)
        {
            int at = _parameters.IndexOf(p);
            if (at < 0) throw new ArgumentException("Параметра нет в семействе");
            _parameters.RemoveAt(at);
            var saved = _types.Where(t => t.Values.ContainsKey(p)).Select(t => (t, t.Values[p])).ToList();
            foreach (var (t, _) in saved) t.Values.Remove(p);
            Document.Undoable(() =>
            {
                _parameters.Insert(at, p);
                foreach (var (t, v) in saved) t.Values[p] = v;
            });
        }

        public void SetFormula(FamilyParameter p, string formula)
        {
            if (p == null || !_parameters.Contains(p)) throw new ArgumentException("Параметра нет в семействе");
            if (!p.CanAssignFormula) throw new InvalidOperationException("Параметру нельзя задать формулу");
            string old = p.Formula;
            p.Formula = string.IsNullOrEmpty(formula) ? null : formula;
            Document.Undoable(() => p.Formula = old);
        }

        /// <summary>Новый тип — копия значений текущего; он же становится текущим.</summary>
        public FamilyType NewType(string typeName)
        {
            if (string.IsNullOrWhiteSpace(typeName) || _types.Any(t => t.Name == typeName))
                throw new ArgumentException("Тип «" + typeName + "» уже есть или имя пустое");
            var type = new FamilyType { Name = typeName, Manager = this };
            if (_current != null) foreach (var kv in _current.Values) type.Values[kv.Key] = kv.Value;
            var old = _current;
            _types.Add(type);
            _current = type;
            Document.Undoable(() => { _types.Remove(type); _current = old; });
            return type;
        }

        public void RenameCurrentType(string typeName)
        {
            var type = RequireCurrent();
            if (string.IsNullOrWhiteSpace(typeName) || _types.Any(t => t != type && t.Name == typeName))
                throw new ArgumentException("Тип «" + typeName + "» уже есть или имя пустое");
            string old = type.Name;
            type.Name = typeName;
            Document.Undoable(() => type.Name = old);
        }

        public void DeleteCurrentType()
        {
            var type = RequireCurrent();
            int at = _types.IndexOf(type);
            _types.RemoveAt(at);
            _current = _types.FirstOrDefault();
            Document.Undoable(() => { _types.Insert(at, type); _current = type; });
        }

        public void Set(FamilyParameter p, double value) => Put(p, StorageType.Double, value);
        public void Set(FamilyParameter p, string value) => Put(p, StorageType.String, value);
        public void Set(FamilyParameter p, ElementId value) => Put(p, StorageType.ElementId, value);

        public void Set(FamilyParameter p, int value)
        {
            if (p?.Definition.GetDataType() == SpecTypeId.Boolean.YesNo && value != 0 && value != 1)
                throw new ArgumentException("Да/Нет принимает только 0 или 1");
            Put(p, StorageType.Integer, value);
        }

        private void Put(FamilyParameter p, StorageType storage, object value)
        {
            var type = RequireCurrent();
            if (p == null || !_parameters.Contains(p)) throw new ArgumentException("Параметра нет в семействе");
            if (p.StorageType != storage) throw new ArgumentException("Тип значения не подходит параметру «" + p.Definition.Name + "»");
            if (p.IsDeterminedByFormula || p.IsReporting || p.IsReadOnly)
                throw new InvalidOperationException("Значение параметра «" + p.Definition.Name + "» задать нельзя");
            bool had = type.Values.TryGetValue(p, out var old);
            type.Values[p] = value;
            Document.Undoable(() => { if (had) type.Values[p] = old; else type.Values.Remove(p); });
        }

        private FamilyType RequireCurrent() =>
            _current ?? throw new InvalidOperationException("В семействе нет текущего типа");
    }
}
