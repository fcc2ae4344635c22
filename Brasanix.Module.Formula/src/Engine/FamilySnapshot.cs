/*
 * Captures a Revit family document's parameters, types and unit settings as plain objects, so the
 * formula editor can query them without going back to the document. Read builds the snapshot in
 * this order: units first, then the types that have names, then each parameter with one value slot
 * per type, kept in type order. Lookups by name, by length, by first character and by unit suffix
 * are lazy caches built over Params. Add and Remove drop all of these caches and the token cache
 * keyed by formula text. Changing Params directly leaves those caches stale.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Brasanix.Core;

namespace Brasanix.Module.Formula.Engine
{
    /// <summary>
    /// Параметр семейства — для редактора формул. Свойства берутся у Revit.
    /// </summary>
    public class ParamInfo
    {
        /// <summary>
        /// This is the lookup key. Find compares it ordinally, and when names repeat, the first
        /// parameter with that name wins.
        /// </summary>
        public string  Name;
        public string  Group;              // родовое имя раздела
        public BrasanixParamKind Kind;
        public bool    IsInstance;
        public bool    IsShared;
        public bool    IsBuiltIn;
        public bool    CanAssignFormula;   // false — формулу семейство не принимает
        public bool    IsReporting;

        // размерность в Revit
        public Dim Dimension
        {
            // Only the Length and Angle kinds have a dimension here. Every other kind, Area
            // included, reports Dim.None.
            get
            {
                if (Kind == BrasanixParamKind.Length) return Dim.Length;
                if (Kind == BrasanixParamKind.Angle)  return Dim.Angle;
                return Dim.None;
            }
        }

        public string   Unit    = "";
        public string   Formula = "";      // пусто — формулы нет
        /// <summary>
        /// Slot i holds the value for Types[i]. Add replaces this array with Types.Count nulls.
        /// </summary>
        public object[] Values  = new object[0];   // по одному на FamilySnapshot.Types

        // параметр добавлен в этом сеансе
        public bool     IsNew;
    }

    public class TypeInfo
    {
        public string Name;
    }

    /// <summary>Суффикс единицы в формуле Revit: «3000 mm».</summary>
    public class UnitSuffix
    {
        public Dim    Dim;
        public double Factor = 1.0;   // внутренние единицы в вводимой
    }

    /// <summary>
    /// Снимок параметров, типов и единиц семейства.
    /// </summary>
    public class FamilySnapshot
    {
        public string              FamilyName = "";
        public List<ParamInfo>     Params      = new List<ParamInfo>();
        public List<TypeInfo>      Types       = new List<TypeInfo>();
        public string              LengthLabel = "мм";
        public string              AngleLabel  = "°";
        public string              AreaLabel   = "м²";
        /// <summary>
        /// These defaults stay until Read overwrites them: 1 mm = 1/304.8 ft, 1° = π/180 rad and 1
        /// m² = 1/0.09290304 ft². For example, 3000 mm becomes about 9.8425 internal units.
        /// </summary>
        public double              LengthToInternal = 1.0 / 304.8;
        public double              AngleToInternal  = Math.PI / 180.0;
        public double              AreaToInternal   = 1.0 / 0.09290304;

        /// <summary>
        /// Keys ignore case, so "MM" and "mm" share one entry.
        /// </summary>
        public Dictionary<string, UnitSuffix> UnitSuffixes = new Dictionary<string, UnitSuffix>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A null cache is rebuilt on its next access.
        /// </summary>
        private Dictionary<string, ParamInfo>     _byName;
        private List<string>                      _namesByLength;
        private Dictionary<char, List<string>>    _namesByFirst;
        private List<string>                      _suffixesByLength;

        // кэш снимается при каждом изменении списка параметров
        public void Add(ParamInfo p)
        {
            // A null parameter or a duplicate name is ignored without notice. Values is always
            // reset to match the current type count.
            if (p == null || Find(p.Name) != null) return;
            p.Values = new object[Types.Count];
            Params.Add(p);
            DropCaches();
        }
        // Удалить можно только свежедобавленный.
        public void Remove(string name)
        {
            var p = Find(name);
            // Parameters not marked IsNew, such as those read from the family, cannot be removed
            // this way, and the call does nothing.
            if (p == null || !p.IsNew) return;
            Params.Remove(p);
            DropCaches();
        }
        public ParamInfo Find(string name)
        {
            // GroupBy keeps the first parameter for each name, so ToDictionary never meets a
            // duplicate key.
            if (_byName == null)
                _byName = Params.GroupBy(p => p.Name)
                                .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
            ParamInfo p;
            // A null name returns null before the lookup, which avoids TryGetValue throwing.
            return name != null && _byName.TryGetValue(name, out p) ? p : null;
        }
        public List<string> NamesByLength
        {
            get
            {
                var v = _namesByLength;
                // Names are sorted longest first, and ties are sorted ordinally. For example,
                // Width2, Width and W come in that order, so scanning the list tries a longer name
                // before any shorter one.
                if (v == null)
                    v = _namesByLength = Params.Select(p => p.Name)
                                        .OrderByDescending(n => n.Length)
                                        .ThenBy(n => n, StringComparer.Ordinal)
                                        .ToList();
                return v;
            }
        }

        private void DropCaches()
        {
            _byName = null; _namesByLength = null; _namesByFirst = null;
            // The token lists are cleared too, so any formula is scanned again after the parameter
            // set changes.
            _suffixesByLength = null; _toks.Clear();
        }

        // Имена по первому символу, внутри — от длинных к коротким; регистр различается.
        public Dictionary<char, List<string>> NamesByFirst
        {
            get
            {
                if (_namesByFirst == null)
                {
                    _namesByFirst = new Dictionary<char, List<string>>();
                    // Each bucket is filled from NamesByLength, so it keeps the longest-first
                    // order. Empty names are skipped because n[0] would throw on them.
                    foreach (var n in NamesByLength)
                    {
                        if (n.Length == 0) continue;
                        List<string> l;
                        if (!_namesByFirst.TryGetValue(n[0], out l)) _namesByFirst[n[0]] = l = new List<string>();
                        l.Add(n);
                    }
                }
                return _namesByFirst;
            }
        }
        public List<string> SuffixesByLength
        {
            get
            {
                // Suffixes are sorted longest first. The sort is stable, so suffixes of equal
                // length keep their dictionary order.
                return _suffixesByLength ?? (_suffixesByLength =
                    UnitSuffixes.Keys.OrderByDescending(k => k.Length).ToList());
            }
        }

        // Токены — кэш по тексту формулы.
        internal List<Tok> ScanCached(string text, Func<string, List<Tok>> scan)
        {
            List<Tok> toks;
            if (_toks.TryGetValue(text, out toks)) return toks;
            // Once the cache holds more than 512 entries, it is emptied before the next entry is
            // added, so it never exceeds 513 entries.
            if (_toks.Count > 512) _toks.Clear();
            return _toks[text] = scan(text);
        }
        private readonly Dictionary<string, List<Tok>> _toks = new Dictionary<string, List<Tok>>(StringComparer.Ordinal);

        public static FamilySnapshot Read(Document doc)
        {
            var s = new FamilySnapshot();
            // A null or non-family document gives an empty snapshot that keeps the default unit
            // labels and factors.
            if (doc == null || !doc.IsFamilyDocument) return s;
            s.FamilyName = doc.Title;

            var mgr = doc.FamilyManager;

            ReadUnits(doc, s);

            // Types with empty names are dropped. The same filtered list indexes Values, so slot i
            // matches s.Types[i].
            var types = mgr.Types.Cast<FamilyType>().Where(t => !string.IsNullOrEmpty(t.Name)).ToList();
            s.Types = types.Select(t => new TypeInfo { Name = t.Name }).ToList();

            foreach (FamilyParameter p in mgr.GetParameters())
            {
                ParamInfo info;
                // A parameter that fails to read is left out entirely. A value that fails to read
                // stays null in its slot.
                try { info = ReadParam(p); }
                catch { continue; }
                info.Values = new object[types.Count];
                for (int i = 0; i < types.Count; i++)
                {
                    try { info.Values[i] = ReadValue(types[i], p); }
                    catch { info.Values[i] = null; }
                }
                s.Params.Add(info);
            }
            return s;
        }

        private static ParamInfo ReadParam(FamilyParameter p)
        {
            var def = p.Definition;
            var info = new ParamInfo
            {
                Name             = def.Name,
                IsInstance       = p.IsInstance,
                IsShared         = p.IsShared,
                IsBuiltIn        = RevitHelpers.IdValue(p.Id) < 0L,
                IsReporting      = p.IsReporting,
                CanAssignFormula = p.CanAssignFormula,
                Formula          = p.Formula ?? "",
            };
            info.Kind  = BrasanixFamilyRead.KindOf(p);
            info.Group = BrasanixParamGroups.LabelOf(def);
            if (info.Kind == BrasanixParamKind.Integer) info.Unit = "";
            return info;
        }

        /// <summary>Значение типа — родом параметра: чтение — в ядре.</summary>
        private static object ReadValue(FamilyType t, FamilyParameter p)
        {
            return BrasanixFamilyRead.ValueOf(t, p);
        }

        private static void ReadUnits(Document doc, FamilySnapshot s)
        {
            var u = BrasanixUnits.Read(doc);
            s.LengthLabel       = u.LengthLabel;
            s.LengthToInternal  = u.LengthToInternal;
            s.AngleLabel        = u.AngleLabel;
            s.AngleToInternal   = u.AngleToInternal;
            s.AreaLabel         = u.AreaLabel;
            s.AreaToInternal    = u.AreaToInternal;
            // Any suffix kind other than Angle becomes Dim.Length. A later symbol that differs
            // only in case overwrites an earlier one.
            foreach (var k in BrasanixUnits.Suffixes())
                s.UnitSuffixes[k.Symbol] = new UnitSuffix
                {
                    Factor = k.Factor,
                    Dim    = k.Kind == BrasanixParamKind.Angle ? Dim.Angle : Dim.Length,
                };
        }
    }
}
