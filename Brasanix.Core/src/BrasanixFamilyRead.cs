/*
 * Reads family parameters and family types from a FamilyManager for checks that compare values
 * across types. KindOf sorts a FamilyParameter into a BrasanixParamKind, first by storage type and
 * then by its data type id. Find, Types, TypeNames and TypeByName look things up by exact ordinal
 * name. ValueOf and TextOf read one type's value, either for comparison or for a message. Where
 * Revit throws inside their try blocks, the methods hand back a fallback (Other, read-only, null,
 * an empty list or an empty string) instead of failing the check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Brasanix.Core
{
    /// <summary>
    /// Чтение параметров и типов семейства — <b>без единого имени параметра в коде</b>.
    /// </summary>
    public static class BrasanixFamilyRead
    {
        // -----------------------------------------------------------------
        // Параметры
        // -----------------------------------------------------------------

        public static BrasanixParamKind KindOf(FamilyParameter p)
        {
            // A null parameter is classed Other, so callers compare it only for equality and never
            // scale it.
            if (p == null) return BrasanixParamKind.Other;

            // Сначала по StorageType: ElementId — это выбор, String — текст.
            if (p.StorageType == StorageType.ElementId) return BrasanixParamKind.Choice;
            if (p.StorageType == StorageType.String) return BrasanixParamKind.Text;

            // Length, Angle, Area, Number — один StorageType, Double. Отличает их
            // только тип данных параметра.
            string type = string.Empty;
            // If the data type cannot be read, type stays empty, none of the unit tests below
            // match, and the storage-type fallback decides.
            try { type = p.Definition.GetDataType()?.TypeId ?? string.Empty; }
            catch (Exception) { }

            if (type.IndexOf(":length-", StringComparison.OrdinalIgnoreCase) >= 0) return BrasanixParamKind.Length;
            if (type.IndexOf(":angle-", StringComparison.OrdinalIgnoreCase) >= 0) return BrasanixParamKind.Angle;
            if (type.IndexOf(":area-", StringComparison.OrdinalIgnoreCase) >= 0) return BrasanixParamKind.Area;
            if (type.IndexOf(":volume-", StringComparison.OrdinalIgnoreCase) >= 0) return BrasanixParamKind.Volume;
            // Yes/No is tested here, before the Integer fallback, because a boolean has integer
            // storage and would otherwise come out as Integer.
            if (type.IndexOf("spec.bool-", StringComparison.OrdinalIgnoreCase) >= 0) return BrasanixParamKind.YesNo;

            // An integer whose data type matched none of the tests above ends up here.
            if (p.StorageType == StorageType.Integer) return BrasanixParamKind.Integer;
            if (p.StorageType == StorageType.Double) return BrasanixParamKind.Number;

            // Reached only for storage types other than ElementId, String, Integer and Double,
            // such as None.
            return BrasanixParamKind.Other;
        }

        public static bool IsReadOnly(FamilyParameter p)
        {
            if (p == null) return true;
            // A parameter whose read-only flag throws is treated as read-only, so callers will not
            // try to write it.
            try { return p.IsReadOnly; }
            catch (Exception) { return true; }
        }

        public static FamilyParameter Find(FamilyManager fm, string name)
        {
            if (fm == null || string.IsNullOrEmpty(name)) return null;
            // The match is exact and case-sensitive. If several parameters share a name, the first
            // in GetParameters order wins, and any exception gives null.
            try { return fm.GetParameters().FirstOrDefault(p => string.Equals(p.Definition?.Name, name, StringComparison.Ordinal)); }
            catch (Exception) { return null; }
        }

        // -----------------------------------------------------------------
        // Типы
        // -----------------------------------------------------------------

        public static List<FamilyType> Types(FamilyManager fm)
        {
            if (fm == null) return new List<FamilyType>();
            // Types with an empty name are dropped here, so TypeNames and TypeByName never see
            // them.
            try { return fm.Types.Cast<FamilyType>().Where(t => !string.IsNullOrEmpty(t.Name)).ToList(); }
            catch (Exception) { return new List<FamilyType>(); }
        }

        /// <summary>Имена типов семейства.</summary>
        public static List<string> TypeNames(FamilyManager fm)
            => Types(fm).Select(t => t.Name).ToList();

        public static FamilyType TypeByName(FamilyManager fm, string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // Exact ordinal match on the filtered list, which is rebuilt from the FamilyManager on
            // every call.
            return Types(fm).FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.Ordinal));
        }

        /// <summary>Значение параметра <b>данного типа</b> — для сравнения.</summary>
        public static object ValueOf(FamilyType type, FamilyParameter p)
        {
            if (type == null || p == null) return null;
            try
            {
                switch (p.StorageType)
                {
                    // Double values come back in Revit internal units (feet, radians), so
                    // comparing two types needs no conversion.
                    case StorageType.Double: return type.AsDouble(p);
                    case StorageType.Integer: return type.AsInteger(p);
                    case StorageType.String: return type.AsString(p);
                    // ElementId and any other storage are compared by their display text rather
                    // than by id.
                    default: return type.AsValueString(p);
                }
            }
            catch (Exception) { return null; }
        }

        /// <summary>Значение параметра данного типа текстом — для подписи в сообщении.</summary>
        public static string TextOf(FamilyType type, FamilyParameter p)
        {
            if (type == null || p == null) return string.Empty;
            try
            {
                // Strings are read raw. A null becomes empty, so a message never shows "null".
                if (p.StorageType == StorageType.String) return type.AsString(p) ?? string.Empty;

                // Numbers, ids and everything else use the formatted value string.
                return type.AsValueString(p) ?? string.Empty;
            }
            catch (Exception) { return string.Empty; }
        }
    }
}
