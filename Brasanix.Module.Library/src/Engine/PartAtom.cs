using System.Text;
using System.Xml.Linq;

namespace Brasanix.Module.Library.Engine;

public sealed class FamilyParamMeta
{
    public string Name;
    public string Value;
    public string Units;
    public string Kind;
}

public sealed class FamilyTypeMeta
{
    public string Name;
    public List<FamilyParamMeta> Params = new();
}

public sealed class FamilyMeta
{
    public string Category = string.Empty;
    public string RevitVersion = string.Empty;
    public List<FamilyTypeMeta> Types = new();
    public int VariationCount;

    public bool IsEmpty => string.IsNullOrEmpty(Category) && string.IsNullOrEmpty(RevitVersion) && Types.Count == 0;
}

/// <summary>
/// Reads family metadata from a partatom XML blob. All parse errors are swallowed and give back an
/// empty or partly filled FamilyMeta.
/// </summary>
public static class PartAtom
{
    private static readonly XNamespace Atom = "http://www.w3.org/2005/Atom";
    private static readonly XNamespace Adsk = "urn:schemas-autodesk-com:partatom";

    public static FamilyMeta Parse(byte[]? atom)
    {
        var meta = new FamilyMeta();
        if (atom == null || atom.Length == 0) return meta;
        try
        {
            // Strips a BOM that decoding leaves in place, because XDocument.Parse rejects text
            // that starts with one.
            var root = XDocument.Parse(Encoding.UTF8.GetString(atom).TrimStart('\uFEFF')).Root;
            if (root == null) return meta;
            meta.Category = Category(root);
            meta.RevitVersion = root.Descendants(Adsk + "product-version")
                .Select(e => e.Value.Trim()).FirstOrDefault(v => v.Length > 0) ?? string.Empty;
            var variations = root.Descendants(Adsk + "variationCount").FirstOrDefault();
            if (variations != null && int.TryParse(variations.Value.Trim(), out var count)) meta.VariationCount = count;
            foreach (var part in root.Descendants(Adsk + "part")) meta.Types.Add(ReadType(part));
            // A missing, unparsable or zero variationCount falls back to the number of part
            // elements read.
            if (meta.VariationCount == 0) meta.VariationCount = meta.Types.Count;
        }
        catch (Exception) { }
        return meta;
    }

    // Версия, с которой семейство сохранено, лежит в BasicFileInfo в виде
    // «Autodesk Revit 2026»: берётся первый год 2010–2099 из текста UTF-16.
    public static string VersionFromBasicInfo(byte[]? info)
    {
        if (info == null || info.Length == 0) return string.Empty;
        try
        {
            var text = Encoding.Unicode.GetString(info);
            // Scans for the first "20dd" whose value is between 2010 and 2099 inclusive. For
            // example, "Revit 2009 ... 2024" gives "2024", because 2009 is out of range and
            // scanning goes on.
            for (var i = 0; i + 4 <= text.Length; i++)
            {
                if (text[i] == '2' && text[i + 1] == '0' && char.IsDigit(text[i + 2]) && char.IsDigit(text[i + 3]))
                {
                    var year = text.Substring(i, 4);
                    if (string.CompareOrdinal(year, "2010") >= 0 && string.CompareOrdinal(year, "2099") <= 0) return year;
                }
            }
        }
        catch (Exception) { }
        return string.Empty;
    }

    private static string Category(XElement root)
    {
        var categories = root.Elements(Atom + "category").ToList();
        // Top-level category elements are preferred. Nested ones are used only when the root has
        // none.
        if (categories.Count == 0) categories = root.Descendants(Atom + "category").ToList();
        // Prefers the grouping scheme and otherwise takes the first category.
        var pick = categories.FirstOrDefault(c => (string?)c.Element(Atom + "scheme") == "adsk:revit:grouping") ?? categories.FirstOrDefault();
        return pick?.Element(Atom + "term")?.Value.Trim() ?? string.Empty;
    }

    private static FamilyTypeMeta ReadType(XElement part)
    {
        var type = new FamilyTypeMeta { Name = part.Element(Atom + "title")?.Value.Trim() ?? string.Empty };
        foreach (var param in part.Elements())
        {
            if (param.Name == Atom + "title") continue;
            type.Params.Add(new FamilyParamMeta
            {
                Name = (string?)param.Attribute("displayName") ?? param.Name.LocalName.Replace('_', ' '),
                Value = param.Value.Trim(),
                Units = (string?)param.Attribute("units") ?? string.Empty,
                Kind = (string?)param.Attribute("type") ?? string.Empty,
            });
        }
        return type;
    }
}

public sealed class DocumentFamily
{
    public long Id;
    public string Name = string.Empty;
    public string Category = string.Empty;
    public bool Editable;
    public List<string> Types = new();
    public int Placed;
    public Dictionary<string, int> PlacedByType = new(StringComparer.OrdinalIgnoreCase);
}
