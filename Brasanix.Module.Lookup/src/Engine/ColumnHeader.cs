using System;
using System.Linq;

namespace Brasanix.Module.Lookup.Engine;

/// <summary>
/// Заголовок столбца таблицы выбора: «Имя##spec##unit». Для текста — «Имя##other##»,
/// у ведущего столбца (имена строк) заголовок обычно пустой.
/// </summary>
public class ColumnHeader
{
    public string Name = "";
    public string Spec = "";
    public string Unit = "";

    /// <summary>Тип указан — в заголовке есть часть после «##».</summary>
    public bool Typed => !string.IsNullOrWhiteSpace(Spec);

    /// <summary>Числовой столбец: тип есть, и это не текст («other»).</summary>
    public bool Numeric => Typed && !Spec.Trim().Equals("other", StringComparison.OrdinalIgnoreCase);

    /// <summary>Текст заголовка в CSV. Без типа — одно имя; Parse(Raw) возвращает то же.</summary>
    public string Raw => Typed ? (Name ?? "") + "##" + Spec + "##" + (Unit ?? "") : (Name ?? "");

    /// <summary>Тип для строки под заголовком: «Длина, мм», «Текст», «без типа».</summary>
    public string TypeLabel
    {
        get
        {
            if (!Typed) return "без типа";
            var label = LookupSpecs.Find(Spec)?.Label ?? Spec;
            if (!Numeric || string.IsNullOrEmpty(Unit)) return label;
            return label + ", " + LookupSpecs.UnitLabel(Unit);
        }
    }

    public ColumnHeader Copy() => new ColumnHeader { Name = Name, Spec = Spec, Unit = Unit };

    public static ColumnHeader Parse(string raw)
    {
        var parts = (raw ?? "").Split(new[] { "##" }, StringSplitOptions.None);
        // Без «##» весь текст — имя: тип не указан.
        if (parts.Length < 2) return new ColumnHeader { Name = parts[0].Trim() };
        return new ColumnHeader
        {
            Name = parts[0].Trim(),
            Spec = parts[1].Trim(),
            Unit = string.Join("##", parts.Skip(2)).Trim(),
        };
    }
}
