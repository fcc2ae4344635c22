using System.IO;
using System.Text;

namespace Brasanix.Module.Library.Engine;

/// <summary>
/// Таблица типов Revit рядом с семейством: «имя.txt» у «имя.rfa». Первая строка —
/// заголовок параметров (",Ширина##LENGTH##MILLIMETERS,..."), дальше по строке на тип,
/// имя типа — первое поле.
/// </summary>
public static class TypeCatalog
{
    /// <summary>Путь таблицы типов или null, если её нет.</summary>
    public static string PathFor(string rfaPath)
    {
        if (string.IsNullOrEmpty(rfaPath)) return null;
        var path = Path.ChangeExtension(rfaPath, ".txt");
        return File.Exists(path) ? path : null;
    }

    public static List<string> ReadTypeNames(string catalogPath)
    {
        var names = new List<string>();
        if (string.IsNullOrEmpty(catalogPath)) return names;

        // Таблицы пишут в UTF-16 или UTF-8 с меткой — её распознаёт чтение, без метки — UTF-8.
        var lines = File.ReadAllLines(catalogPath, Encoding.UTF8);
        foreach (var line in lines.Skip(1))
        {
            var name = FirstField(line).Trim();
            if (name.Length > 0) names.Add(name);
        }
        return names;
    }

    /// <summary>Первое поле строки CSV; в кавычках запятая — часть имени, "" — кавычка.</summary>
    static string FirstField(string line)
    {
        if (line.Length == 0 || line[0] != '"')
        {
            var comma = line.IndexOf(',');
            return comma < 0 ? line : line.Substring(0, comma);
        }

        var field = new StringBuilder();
        for (var i = 1; i < line.Length; i++)
        {
            if (line[i] != '"') { field.Append(line[i]); continue; }
            if (i + 1 < line.Length && line[i + 1] == '"') { field.Append('"'); i++; continue; }
            break;
        }
        return field.ToString();
    }
}
