// Стенд-ин API хоста (Autodesk.Revit.*): не настоящий Revit, только то, что вызывает код.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public partial class ForgeTypeId : IEquatable<ForgeTypeId>
    {
        public ForgeTypeId() : this(string.Empty) { }
        public ForgeTypeId(string typeId) { TypeId = typeId ?? string.Empty; }

        public string TypeId { get; }
        public bool Empty() => TypeId.Length == 0;

        public bool Equals(ForgeTypeId other) => other is not null && other.TypeId == TypeId;
        public override bool Equals(object obj) => Equals(obj as ForgeTypeId);
        public override int GetHashCode() => TypeId.GetHashCode();
        public override string ToString() => TypeId;
        public static bool operator ==(ForgeTypeId a, ForgeTypeId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ForgeTypeId a, ForgeTypeId b) => !(a == b);
    }

    public static partial class SpecTypeId
    {
        public static ForgeTypeId Length { get; } = new ForgeTypeId("autodesk.spec.aec:length-2.0.0");
        public static ForgeTypeId Angle { get; } = new ForgeTypeId("autodesk.spec.aec:angle-2.0.0");
        public static ForgeTypeId Area { get; } = new ForgeTypeId("autodesk.spec.aec:area-2.0.0");
        public static ForgeTypeId Volume { get; } = new ForgeTypeId("autodesk.spec.aec:volume-2.0.0");
        public static ForgeTypeId Number { get; } = new ForgeTypeId("autodesk.spec:number-2.0.0");

        public static class Boolean { public static ForgeTypeId YesNo { get; } = new ForgeTypeId("autodesk.spec:spec.bool-1.0.0"); }
        public static class Int { public static ForgeTypeId Integer { get; } = new ForgeTypeId("autodesk.spec:spec.int64-2.0.0"); }
        public static class String { public static ForgeTypeId Text { get; } = new ForgeTypeId("autodesk.spec:spec.string-2.0.0"); }
        public static class Reference { public static ForgeTypeId Material { get; } = new ForgeTypeId("autodesk.spec:spec.reference.material-1.0.0"); }
    }

    public static partial class GroupTypeId
    {
        public static ForgeTypeId General { get; } = new ForgeTypeId("autodesk.parameter.group:general-1.0.0");
        public static ForgeTypeId Constraints { get; } = new ForgeTypeId("autodesk.parameter.group:constraints-1.0.0");
        public static ForgeTypeId Geometry { get; } = new ForgeTypeId("autodesk.parameter.group:geometry-1.0.0");
        public static ForgeTypeId Materials { get; } = new ForgeTypeId("autodesk.parameter.group:materials-1.0.0");
        public static ForgeTypeId Data { get; } = new ForgeTypeId("autodesk.parameter.group:data-1.0.0");
    }

    public static partial class UnitTypeId
    {
        public static ForgeTypeId Feet { get; } = new ForgeTypeId("autodesk.unit.unit:feet-1.0.1");
        public static ForgeTypeId Millimeters { get; } = new ForgeTypeId("autodesk.unit.unit:millimeters-1.0.1");
        public static ForgeTypeId Centimeters { get; } = new ForgeTypeId("autodesk.unit.unit:centimeters-1.0.1");
        public static ForgeTypeId Meters { get; } = new ForgeTypeId("autodesk.unit.unit:meters-1.0.1");
        public static ForgeTypeId Degrees { get; } = new ForgeTypeId("autodesk.unit.unit:degrees-1.0.1");
        public static ForgeTypeId Radians { get; } = new ForgeTypeId("autodesk.unit.unit:radians-1.0.1");
        public static ForgeTypeId SquareMeters { get; } = new ForgeTypeId("autodesk.unit.unit:squareMeters-1.0.1");
        public static ForgeTypeId CubicMeters { get; } = new ForgeTypeId("autodesk.unit.unit:cubicMeters-1.0.1");
        public static ForgeTypeId General { get; } = new ForgeTypeId("autodesk.unit.unit:general-1.0.1");
    }

    public static partial class UnitUtils
    {
        // Сколько внутренних единиц (футы, радианы) в одной единице.
        private static readonly Dictionary<string, double> Factors = new Dictionary<string, double>
        {
            [UnitTypeId.Feet.TypeId] = 1.0,
            [UnitTypeId.Millimeters.TypeId] = 1.0 / 304.8,
            [UnitTypeId.Centimeters.TypeId] = 1.0 / 30.48,
            [UnitTypeId.Meters.TypeId] = 1.0 / 0.3048,
            [UnitTypeId.Degrees.TypeId] = Math.PI / 180.0,
            [UnitTypeId.Radians.TypeId] = 1.0,
            [UnitTypeId.SquareMeters.TypeId] = 1.0 / 0.09290304,
            [UnitTypeId.CubicMeters.TypeId] = 1.0 / 0.028316846592,
            [UnitTypeId.General.TypeId] = 1.0,
        };

        private static double FactorOf(ForgeTypeId unit) =>
            unit != null && Factors.TryGetValue(unit.TypeId, out var f) ? f : throw new ArgumentException("Неизвестная единица " + unit);

        public static double ConvertToInternalUnits(double value, ForgeTypeId unit) => value * FactorOf(unit);
        public static double ConvertFromInternalUnits(double value, ForgeTypeId unit) => value / FactorOf(unit);
    }

    public static partial class LabelUtils
    {
        private static readonly Dictionary<string, string> Labels = new Dictionary<string, string>
        {
            ["autodesk.unit.symbol:mm-1.0.1"] = "мм",
            ["autodesk.unit.symbol:cm-1.0.1"] = "см",
            ["autodesk.unit.symbol:m-1.0.1"] = "м",
            ["autodesk.unit.symbol:ft-1.0.1"] = "фут",
            ["autodesk.unit.symbol:degree-1.0.1"] = "°",
            ["autodesk.unit.symbol:meterSup2-1.0.1"] = "м²",
            ["autodesk.unit.symbol:meterSup3-1.0.1"] = "м³",
            [GroupTypeId.General.TypeId] = "Общие",
            [GroupTypeId.Constraints.TypeId] = "Зависимости",
            [GroupTypeId.Geometry.TypeId] = "Размеры",
            [GroupTypeId.Materials.TypeId] = "Материалы и отделка",
            [GroupTypeId.Data.TypeId] = "Данные",
        };

        public static string GetLabelForSymbol(ForgeTypeId symbol) => Labels.TryGetValue(symbol?.TypeId ?? "", out var l) ? l : string.Empty;

        public static string GetLabelForGroup(ForgeTypeId group)
        {
            if (group == null || group.Empty()) return "Прочее";
            return Labels.TryGetValue(group.TypeId, out var l) ? l : group.TypeId;
        }
    }

    public partial class FormatOptions
    {
        private static readonly Dictionary<string, string> Symbols = new Dictionary<string, string>
        {
            [UnitTypeId.Millimeters.TypeId] = "autodesk.unit.symbol:mm-1.0.1",
            [UnitTypeId.Centimeters.TypeId] = "autodesk.unit.symbol:cm-1.0.1",
            [UnitTypeId.Meters.TypeId] = "autodesk.unit.symbol:m-1.0.1",
            [UnitTypeId.Feet.TypeId] = "autodesk.unit.symbol:ft-1.0.1",
            [UnitTypeId.Degrees.TypeId] = "autodesk.unit.symbol:degree-1.0.1",
            [UnitTypeId.SquareMeters.TypeId] = "autodesk.unit.symbol:meterSup2-1.0.1",
            [UnitTypeId.CubicMeters.TypeId] = "autodesk.unit.symbol:meterSup3-1.0.1",
        };

        private readonly ForgeTypeId _unit;

        public FormatOptions(ForgeTypeId unitTypeId) { _unit = unitTypeId; }

        public ForgeTypeId GetUnitTypeId() => _unit;

        public static IList<ForgeTypeId> GetValidSymbols(ForgeTypeId unitTypeId)
        {
            var list = new List<ForgeTypeId> { new ForgeTypeId() };
            if (unitTypeId != null && Symbols.TryGetValue(unitTypeId.TypeId, out var s)) list.Add(new ForgeTypeId(s));
            return list;
        }
    }

    /// <summary>Единицы документа: мм, градусы, м², м³; прочее — без единицы.</summary>
    public partial class Units
    {
        private readonly Dictionary<ForgeTypeId, FormatOptions> _options = new Dictionary<ForgeTypeId, FormatOptions>
        {
            [SpecTypeId.Length] = new FormatOptions(UnitTypeId.Millimeters),
            [SpecTypeId.Angle] = new FormatOptions(UnitTypeId.Degrees),
            [SpecTypeId.Area] = new FormatOptions(UnitTypeId.SquareMeters),
            [SpecTypeId.Volume] = new FormatOptions(UnitTypeId.CubicMeters),
        };

        /// <summary>
        /// A null spec gets General format options in this stub, while Revit throws
        /// ArgumentNullException for a null argument.
        /// </summary>
        public FormatOptions GetFormatOptions(ForgeTypeId specTypeId) =>
            specTypeId != null && _options.TryGetValue(specTypeId, out var o) ? o : new FormatOptions(UnitTypeId.General);

        public void SetFormatOptions(ForgeTypeId specTypeId, FormatOptions options) => _options[specTypeId] = options;
    }
}
