/*
 * Reads shared-parameter files from disk into one catalog of definitions, indexed by GUID and by
 * name, and keeps the last result. Load trims the paths and drops blank ones, then builds a key
 * from the paths and their file stamps. Under a lock it returns the cached catalog when the key
 * matches; otherwise Read walks the files in order and ReadInto parses each one. Missing or
 * unreadable files become Problems entries instead of exceptions. Only one catalog is held, so
 * loading a different path list replaces it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Brasanix.Core;

namespace Brasanix.Module.FamilyAudit.Audit;

/// <summary>ФОП — файл параметров Revit: «*META» версия, «*GROUP» группы, «PARAM» строки-определения.</summary>
public sealed class SharedDefinition
{
    public Guid Guid { get; }
    public string Name { get; }
    public string DataType { get; }
    public string File { get; }

    internal SharedDefinition(Guid guid, string name, string dataType, string file)
    {
        Guid = guid;
        Name = name;
        DataType = dataType;
        File = file;
    }
}

/// <summary>Определения общих параметров, собранные из файлов ФОП.</summary>
public sealed class SharedCatalog
{
    /// <summary>
    /// ByGuid keeps the first definition seen for each GUID. ByName keeps every definition under
    /// its name, case-insensitively, so one name can list several GUIDs or files.
    /// </summary>
    public Dictionary<Guid, SharedDefinition> ByGuid { get; }
    public Dictionary<string, List<SharedDefinition>> ByName { get; }
    public int Count => ByGuid.Count;
    public int Files { get; }
    public List<string> Problems { get; }

    internal SharedCatalog(Dictionary<Guid, SharedDefinition> byGuid,
        Dictionary<string, List<SharedDefinition>> byName, int files, List<string> problems)
    {
        ByGuid = byGuid;
        ByName = byName;
        Files = files;
        Problems = problems;
    }
}

/// <summary>
/// Чтение ФОП с диска; прочитанный каталог запоминается, пока не изменятся пути, время записи или размер файлов.
/// </summary>
public static class SharedParameterFiles
{
    private static readonly object Gate = new();
    private static string? _key;
    private static SharedCatalog? _cached;

    public static SharedCatalog Load(IList<string> paths)
    {
        var clean = (paths ?? new List<string>()).Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p.Trim()).ToList();
        string key = KeyOf(clean);
        lock (Gate)
        {
            if (_cached != null && _key == key) return _cached;
            _cached = Read(clean);
            _key = key;
            return _cached;
        }
    }

    /// <summary>
    /// For an existing file the key part looks like "a.txt|&lt;ticks&gt;:&lt;length&gt;;". A
    /// missing or inaccessible file gives "a.txt|;", so the key changes once the file appears or is
    /// rewritten.
    /// </summary>
    private static string KeyOf(IEnumerable<string> paths)
    {
        var sb = new StringBuilder();
        foreach (string p in paths)
        {
            sb.Append(p).Append('|');
            try
            {
                var fi = new FileInfo(p);
                if (fi.Exists) sb.Append(fi.LastWriteTimeUtc.Ticks).Append(':').Append(fi.Length);
            }
            catch { /* нет доступа — ключ изменится, когда доступ появится */ }
            sb.Append(';');
        }
        return sb.ToString();
    }

    private static SharedCatalog Read(IEnumerable<string> paths)
    {
        var byGuid = new Dictionary<Guid, SharedDefinition>();
        var byName = new Dictionary<string, List<SharedDefinition>>(StringComparer.CurrentCultureIgnoreCase);
        var problems = new List<string>();
        int files = 0;

        foreach (string path in paths)
        {
            try
            {
                if (!File.Exists(path)) { problems.Add("ФОП не найден: " + path); continue; }
                ReadInto(path, byGuid, byName);
                // The counter goes up only after ReadInto finishes. If a file throws partway
                // through, the definitions it already added stay in the dictionaries, but the file
                // is not counted.
                files++;
            }
            catch (Exception ex)
            {
                problems.Add("ФОП не прочитался (" + Path.GetFileName(path) + "): " + ex.Message);
            }
        }
        BrasanixLog.Write($"фоп: файлов {files}, определений {byGuid.Count}"
            + (problems.Count > 0 ? $", с проблемами {problems.Count}" : string.Empty));
        return new SharedCatalog(byGuid, byName, files, problems);
    }

    private static void ReadInto(string path, Dictionary<Guid, SharedDefinition> byGuid,
        Dictionary<string, List<SharedDefinition>> byName)
    {
        string file = Path.GetFileName(path);
        // The third argument lets a byte-order mark override the UTF-8 default.
        using var sr = new StreamReader(path, Encoding.UTF8, true);
        string? line;
        while ((line = sr.ReadLine()) != null)
        {
            // «*GROUP» и «#» — служебные строки файла; из строк «PARAM» нужны метка, идентификатор, имя и тип данных.
            if (line.Length == 0 || line[0] == '#' || line[0] == '*') continue;
            string[] f = line.Split('\t');
            // For example, "PARAM\t<guid>\tWidth\tLENGTH\t…" gives f[0]="PARAM", f[1]=GUID,
            // f[2]=name and f[3]=data type. A line with fewer than four fields, another tag, a bad
            // GUID or an empty name is skipped silently.
            if (f.Length < 4) continue;
            if (!string.Equals(f[0].Trim(), "PARAM", StringComparison.OrdinalIgnoreCase)) continue;
            if (!Guid.TryParse(f[1].Trim(), out Guid guid)) continue;
            string name = f[2].Trim();
            if (name.Length == 0) continue;

            var def = new SharedDefinition(guid, name, f[3].Trim(), file);
            // Across files in path order, the first GUID wins. Later duplicates are still added to
            // ByName.
            if (!byGuid.ContainsKey(guid)) byGuid[guid] = def;
            if (!byName.TryGetValue(name, out var list)) byName[name] = list = new List<SharedDefinition>();
            list.Add(def);
        }
    }
}
