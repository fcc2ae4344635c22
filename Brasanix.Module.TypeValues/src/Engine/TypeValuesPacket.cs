/*
 * Holds plain data passed between a write operation and its callers. A WriteItem describes one
 * unit of work of some WriteKind, with its list of WriteChange entries. A WriteResult carries
 * counters and reject reasons keyed by type and parameter.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Brasanix.Core;

namespace Brasanix.Module.TypeValues.Engine;

public sealed class WriteChange
{
    public bool Rename;
    public string Param = string.Empty;
    public string Was = string.Empty;
    public string Now = string.Empty;
}

public sealed class WriteItem
{
    public WriteKind Kind = WriteKind.Edit;
    public string Name = string.Empty;
    public string SavedName = string.Empty;
    public string Source = string.Empty;
    public List<WriteChange> Changes = new List<WriteChange>();
    /// <summary>
    /// An edit counts once per change and every other kind counts as one. An edit of three cells
    /// gives 3, while a non-edit item gives 1.
    /// </summary>
    public int Count { get { return Kind == WriteKind.Edit ? Changes.Count : 1; } }
}

public sealed class WriteResult
{
    public int Done;
    public int Written;
    public int Rejected;
    public bool Canceled;

    /// <summary>Ключ — тип|параметр.</summary>
    public Dictionary<string, string> Rejects = new Dictionary<string, string>(System.StringComparer.Ordinal);

    /// <summary>
    /// For type A1 and parameter Width the key is "A1|Width".
    /// </summary>
    public static string Key(string type, string param) { return type + "|" + param; }
}
