/*
 * Writes minimal compound files holding the streams the library readers use: PartAtom as UTF-8
 * XML, BasicFileInfo as UTF-16 text and the preview stream as raw bytes. Atom builds the XML with
 * a grouping category, an optional product version and one part per type name. Any null argument
 * to Write leaves its stream out, so tests can build files lacking any of the three.
 */
using System.IO;
using System.Text;
using OpenMcdf;

namespace Brasanix.Tests.Library;

/// <summary>Маленький .rfa для тестов: составной файл с потоками PartAtom, BasicFileInfo и превью.</summary>
internal static class RfaWriter
{
    /// <summary>
    /// The default namespace of the entry element.
    /// </summary>
    public const string AtomNs = "http://www.w3.org/2005/Atom";

    public static string Atom(string category, string version, params string[] types)
    {
        // Every part gets the same Ширина of 900 mm, so each type carries exactly one parameter.
        var parts = string.Concat(types.Select(t =>
            $"<A:part type=\"user\"><title>{t}</title><A:Width displayName=\"Ширина\" units=\"mm\" type=\"custom\">900</A:Width></A:part>"));
        // A null version leaves out the design link, giving an atom whose version must come from
        // basic info.
        var product = version == null ? string.Empty
            : $"<link rel=\"design-2d\"><A:design-file><A:product>Revit</A:product><A:product-version>{version}</A:product-version></A:design-file></link>";
        // A first category with another scheme comes before the grouping one, so a parser has to
        // pick the category by scheme, not by position.
        return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>"
             + $"<entry xmlns=\"{AtomNs}\" xmlns:A=\"urn:schemas-autodesk-com:partatom\"><title>x</title>"
             + "<category><term>32.11.00.00</term><scheme>std:oc1</scheme></category>"
             + $"<category><term>{category}</term><scheme>adsk:revit:grouping</scheme></category>"
             + product + $"<A:family type=\"user\">{parts}</A:family></entry>";
    }

    public static void Write(string path, string atom, string basicInfo, byte[] preview = null)
    {
        // Parent folders are created so nested library paths can be written directly.
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        using var root = RootStorage.Create(path);
        if (atom != null) Put(root, "PartAtom", Encoding.UTF8.GetBytes(atom));
        if (basicInfo != null) Put(root, "BasicFileInfo", Encoding.Unicode.GetBytes(basicInfo));
        // The preview bytes are stored unchanged, so tests control exactly what the preview reader
        // sees.
        if (preview != null) Put(root, "RevitPreview4.0", preview);
    }

    static void Put(Storage root, string name, byte[] data)
    {
        using var stream = root.CreateStream(name);
        stream.Write(data, 0, data.Length);
    }
}
