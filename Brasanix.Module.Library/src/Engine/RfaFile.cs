using System.IO;
using OpenMcdf;

namespace Brasanix.Module.Library.Engine;

/// <summary>Потоки файла .rfa, нужные индексу; отсутствующий поток — null.</summary>
public sealed class RfaStreams
{
    /// <summary>Поток PartAtom: XML с категорией и типоразмерами.</summary>
    public byte[] Atom;
    /// <summary>Поток BasicFileInfo: текст UTF-16 с версией Revit.</summary>
    public byte[] Info;
}

/// <summary>
/// Чтение потоков .rfa (составной файл OLE) без Revit.
/// </summary>
public static class RfaFile
{
    const string AtomStream = "PartAtom";
    const string InfoStream = "BasicFileInfo";
    const string PreviewStream = "RevitPreview4.0";

    static readonly byte[] PngSignature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

    /// <summary>Заглушка облачного файла: данные не скачаны (Offline, RecallOnOpen, RecallOnDataAccess).</summary>
    public static bool IsCloudOnly(FileAttributes attributes)
        => (attributes & (FileAttributes.Offline | (FileAttributes)0x40000 | (FileAttributes)0x400000)) != 0;

    public static RfaStreams Read(string path, bool wantPreview)
    {
        var streams = new RfaStreams();
        using var root = RootStorage.OpenRead(path);
        streams.Atom = ReadStream(root, AtomStream);
        streams.Info = ReadStream(root, InfoStream);
        return streams;
    }

    public static byte[] ReadPreview(string path)
    {
        using var root = RootStorage.OpenRead(path);
        return ReadStream(root, PreviewStream);
    }

    /// <summary>PNG внутри потока превью: от сигнатуры до конца чанка IEND; null, если картинки нет.</summary>
    public static byte[] ExtractPng(byte[] preview)
    {
        if (preview == null) return null;
        var start = preview.AsSpan().IndexOf(PngSignature);
        if (start < 0) return null;

        var end = preview.AsSpan(start).IndexOf("IEND"u8);
        // Чанк IEND: 4 байта имени и 4 байта CRC; без него берём всё до конца потока.
        var length = end < 0 ? preview.Length - start : Math.Min(preview.Length - start, end + 8);
        return preview.AsSpan(start, length).ToArray();
    }

    static byte[] ReadStream(Storage root, string name)
    {
        if (!root.TryOpenStream(name, out var stream)) return null;
        using (stream)
        using (var copy = new MemoryStream())
        {
            stream.CopyTo(copy);
            return copy.ToArray();
        }
    }
}
