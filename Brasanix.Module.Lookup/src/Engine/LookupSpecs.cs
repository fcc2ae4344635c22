using System;
using System.Collections.Generic;
using System.Linq;

namespace Brasanix.Module.Lookup.Engine;

/// <summary>Тип столбца таблицы выбора и единицы, которые Revit для него принимает.</summary>
public class LookupSpec
{
    public string Token = "";
    public string Label = "";
    public List<string> Units = new List<string>();
}

/// <summary>
/// Типы и единицы заголовков таблиц выбора, которые принимает Revit. Единицы из API
/// приходят без подчёркиваний («squareMeters»), в файлах — с ними («square_meters»):
/// сравниваем без учёта регистра и подчёркиваний.
/// </summary>
public static class LookupSpecs
{
    public static readonly List<LookupSpec> All = new List<LookupSpec>
    {
        Spec("length", "Длина",   "millimeters", "centimeters", "decimeters", "meters", "feet", "inches"),
        Spec("area",   "Площадь", "square_millimeters", "square_centimeters", "square_meters", "square_feet", "square_inches", "hectares", "acres"),
        Spec("volume", "Объём",   "cubic_millimeters", "cubic_centimeters", "cubic_meters", "liters", "cubic_feet", "cubic_inches", "cubic_yards", "gallons"),
        Spec("angle",  "Угол",    "degrees", "radians", "grads"),
        Spec("mass",   "Масса",   "kilograms", "tonnes", "grams"),
        Spec("number", "Число",   "general"),
        Spec("other",  "Текст",   ""),
    };

    static readonly Dictionary<string, string> Labels = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["millimeters"] = "мм", ["centimeters"] = "см", ["decimeters"] = "дм", ["meters"] = "м",
        ["feet"] = "фут", ["inches"] = "дюйм",
        ["squaremillimeters"] = "мм²", ["squarecentimeters"] = "см²", ["squaremeters"] = "м²",
        ["squarefeet"] = "фут²", ["squareinches"] = "дюйм²", ["hectares"] = "га", ["acres"] = "акр",
        ["cubicmillimeters"] = "мм³", ["cubiccentimeters"] = "см³", ["cubicmeters"] = "м³", ["liters"] = "л",
        ["cubicfeet"] = "фут³", ["cubicinches"] = "дюйм³", ["cubicyards"] = "ярд³", ["gallons"] = "гал",
        ["degrees"] = "°", ["radians"] = "рад", ["grads"] = "град",
        ["kilograms"] = "кг", ["tonnes"] = "т", ["tons"] = "т", ["grams"] = "г",
        ["general"] = "без единиц",
    };

    static LookupSpec Spec(string token, string label, params string[] units)
        => new LookupSpec { Token = token, Label = label, Units = units.ToList() };

    static string Key(string s) => (s ?? "").Trim().Replace("_", "").ToLowerInvariant();

    public static LookupSpec Find(string token)
        => All.FirstOrDefault(s => Key(s.Token) == Key(token));

    /// <summary>Короткое русское обозначение единицы; незнакомая остаётся как есть.</summary>
    public static string UnitLabel(string unit)
    {
        if (string.IsNullOrWhiteSpace(unit)) return "нет единицы";
        return Labels.TryGetValue(Key(unit), out var label) ? label : unit;
    }

    /// <summary>Примет ли Revit пару «тип · единица».</summary>
    public static bool Known(string spec, string unit)
    {
        var s = Find(spec);
        return s != null && s.Units.Any(u => Key(u) == Key(unit));
    }
}
