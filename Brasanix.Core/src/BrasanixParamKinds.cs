/*
 * Describes what kind of value a parameter holds and converts typed numbers into Revit's internal
 * units. Extension predicates group the enum kinds as numeric, dimensional (the four with units)
 * or opaque. BrasanixUnits keeps, for each dimensional kind, a factor from one project unit to
 * internal units plus a display symbol. Read fills these from a document's unit settings, and
 * FactorOf and LabelOf pick them by kind. Suffixes builds the unit words an expression may carry,
 * each with its own factor and kind.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Brasanix.Core
{
    /// <summary>
    /// Какую величину хранит параметр.
    /// </summary>
    public enum BrasanixParamKind
    {
        /// <summary>
        /// Length, Angle, Area and Volume carry units and are scaled by BrasanixUnits.
        /// </summary>
        Length,
        Angle,
        Area,
        Volume,
        /// <summary>
        /// Double storage whose data type is not length, angle, area or volume.
        /// </summary>
        Number,
        /// <summary>
        /// Integer storage that is not Yes/No.
        /// </summary>
        Integer,
        /// <summary>
        /// Recognised by its data type, although its storage is integer.
        /// </summary>
        YesNo,
        /// <summary>
        /// String storage.
        /// </summary>
        Text,
        /// <summary>
        /// ElementId storage.
        /// </summary>
        Choice,

        /// <summary>Id элемента, материал и всё прочее: не величину с множителем, а только равенство.</summary>
        Other,
    }

    /// <summary>
    /// YesNo is neither numeric nor dimensional, and YesNo and Text fall in none of the three
    /// groups below.
    /// </summary>
    public static class BrasanixParamKinds
    {
        /// <summary>Числовая ли величина.</summary>
        public static bool IsNumeric(this BrasanixParamKind kind)
            => kind == BrasanixParamKind.Length || kind == BrasanixParamKind.Angle
               || kind == BrasanixParamKind.Area || kind == BrasanixParamKind.Volume || kind == BrasanixParamKind.Number
               || kind == BrasanixParamKind.Integer;

        /// <summary>Есть ли у величины единицы измерения.</summary>
        public static bool IsDimensional(this BrasanixParamKind kind)
            => kind == BrasanixParamKind.Length || kind == BrasanixParamKind.Angle || kind == BrasanixParamKind.Area
               || kind == BrasanixParamKind.Volume;

        /// <summary>
        /// Opaque kinds are only compared for equality and are never scaled.
        /// </summary>
        public static bool IsOpaque(this BrasanixParamKind kind)
            => kind == BrasanixParamKind.Choice || kind == BrasanixParamKind.Other;
    }

    /// <summary>
    /// Приставка единицы измерения в тексте выражения: <c>tube_wall + 3 мм</c>.
    /// </summary>
    public sealed class BrasanixUnitSuffix
    {
        /// <summary>
        /// The symbol as written after a number in an expression.
        /// </summary>
        public string Symbol = string.Empty;
        /// <summary>
        /// Internal value of one such unit; 1.0 means no conversion.
        /// </summary>
        public double Factor = 1.0;
        public BrasanixParamKind Kind = BrasanixParamKind.Number;
    }

    /// <summary>
    /// Символы единиц проекта и приведение к внутренним единицам.
    ///
    /// <para><b>Значение параметра в Revit всегда внутреннее</b> (футы, радианы),
    /// поэтому без приведения <c>tube_wall + 3</c> прибавило бы 3 фута, а не 3 мм.</para>
    /// </summary>
    public sealed class BrasanixUnits
    {
        /// <summary>Из единицы проекта во внутреннюю. По умолчанию — мм, градусы, м², м³.</summary>
        public double LengthToInternal = 1.0 / 304.8;
        /// <summary>
        /// Paired with LengthToInternal above: the default 1/304.8 is one millimetre in feet, about
        /// 0.00328.
        /// </summary>
        public string LengthLabel = "мм";

        /// <summary>
        /// One degree is π/180 ≈ 0.01745 rad.
        /// </summary>
        public double AngleToInternal = Math.PI / 180.0;
        public string AngleLabel = "°";

        /// <summary>
        /// One square metre is 1/0.09290304 ≈ 10.764 ft².
        /// </summary>
        public double AreaToInternal = 1.0 / 0.09290304;
        public string AreaLabel = "м²";

        /// <summary>
        /// Cubic metres to cubic feet: 1 m³ ≈ 35.3147 ft³.
        /// </summary>
        public double VolumeToInternal = 1.0 / 0.028316846592;
        public string VolumeLabel = "м³";

        /// <summary>
        /// Starts from the metric defaults; a null document gets them back untouched.
        /// </summary>
        public static BrasanixUnits Read(Document doc)
        {
            var u = new BrasanixUnits();
            if (doc == null) return u;

            try
            {
                // Each kind sits in its own try, so a failure for one kind keeps that kind's
                // defaults and still lets the others be read.
                ForgeTypeId unit = doc.GetUnits().GetFormatOptions(SpecTypeId.Length).GetUnitTypeId();
                // Converting 1.0 gives the internal value of one project unit, e.g. 1/304.8 when
                // the project uses millimetres.
                u.LengthToInternal = UnitUtils.ConvertToInternalUnits(1.0, unit);
                // A unit with no usable symbol keeps the default label.
                u.LengthLabel = SymbolFor(unit) ?? u.LengthLabel;
            }
            catch (Exception) { }

            try
            {
                // Same steps for angles; degrees give π/180.
                ForgeTypeId unit = doc.GetUnits().GetFormatOptions(SpecTypeId.Angle).GetUnitTypeId();
                u.AngleToInternal = UnitUtils.ConvertToInternalUnits(1.0, unit);
                u.AngleLabel = SymbolFor(unit) ?? u.AngleLabel;
            }
            catch (Exception) { }

            try
            {
                // Same steps for area.
                ForgeTypeId unit = doc.GetUnits().GetFormatOptions(SpecTypeId.Area).GetUnitTypeId();
                u.AreaToInternal = UnitUtils.ConvertToInternalUnits(1.0, unit);
                u.AreaLabel = SymbolFor(unit) ?? u.AreaLabel;
            }
            catch (Exception) { }

            try
            {
                // Same steps for volume.
                ForgeTypeId unit = doc.GetUnits().GetFormatOptions(SpecTypeId.Volume).GetUnitTypeId();
                u.VolumeToInternal = UnitUtils.ConvertToInternalUnits(1.0, unit);
                u.VolumeLabel = SymbolFor(unit) ?? u.VolumeLabel;
            }
            catch (Exception) { }

            return u;
        }

        /// <summary>
        /// Multiplying a typed number by this factor gives internal units: 3 of Length in
        /// millimetres gives 3/304.8 ≈ 0.00984 ft. Non-dimensional kinds get 1.0 and pass
        /// unchanged.
        /// </summary>
        public double FactorOf(BrasanixParamKind kind) => kind switch
        {
            BrasanixParamKind.Length => LengthToInternal,
            BrasanixParamKind.Angle => AngleToInternal,
            BrasanixParamKind.Area => AreaToInternal,
            BrasanixParamKind.Volume => VolumeToInternal,
            _ => 1.0,
        };

        /// <summary>
        /// Non-dimensional kinds get an empty label, so nothing is appended after their value.
        /// </summary>
        public string LabelOf(BrasanixParamKind kind) => kind switch
        {
            BrasanixParamKind.Length => LengthLabel,
            BrasanixParamKind.Angle => AngleLabel,
            BrasanixParamKind.Area => AreaLabel,
            BrasanixParamKind.Volume => VolumeLabel,
            _ => string.Empty,
        };

        // -----------------------------------------------------------------

        /// <summary>Приставки единиц длины и угла, понятные в выражениях.</summary>
        public static List<BrasanixUnitSuffix> Suffixes()
        {
            // A fresh list is built on each call, in the order mm, cm, m, degrees. The factors
            // depend on the unit itself, not on the project's settings.
            var list = new List<BrasanixUnitSuffix>();
            Add(list, UnitTypeId.Millimeters, BrasanixParamKind.Length);
            Add(list, UnitTypeId.Centimeters, BrasanixParamKind.Length);
            Add(list, UnitTypeId.Meters, BrasanixParamKind.Length);
            Add(list, UnitTypeId.Degrees, BrasanixParamKind.Angle);
            return list;
        }

        private static void Add(List<BrasanixUnitSuffix> list, ForgeTypeId unit, BrasanixParamKind kind)
        {
            try
            {
                string symbol = SymbolFor(unit);
                // A unit without a readable symbol is left out rather than being listed with an
                // empty symbol.
                if (string.IsNullOrWhiteSpace(symbol)) return;

                list.Add(new BrasanixUnitSuffix
                {
                    Symbol = symbol,
                    Factor = UnitUtils.ConvertToInternalUnits(1.0, unit),
                    Kind = kind,
                });
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Returns the label of the first valid symbol with a non-blank label, or null when there
        /// is none or Revit throws.
        /// </summary>
        public static string SymbolFor(ForgeTypeId unit)
        {
            try
            {
                // Первый допустимый символ единицы с непустой подписью.
                foreach (ForgeTypeId symbol in FormatOptions.GetValidSymbols(unit))
                {
                    if (symbol == null || symbol.Empty()) continue;
                    string label = LabelUtils.GetLabelForSymbol(symbol);
                    if (!string.IsNullOrWhiteSpace(label)) return label;
                }
            }
            catch (Exception) { }

            return null;
        }
    }
}
