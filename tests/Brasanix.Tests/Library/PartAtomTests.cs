/*
 * Parses PartAtom XML built by RfaWriter and reads the version year from basic file info text.
 */
using System.Text;
using Brasanix.Module.Library.Engine;

namespace Brasanix.Tests.Library;

public class PartAtomTests
{
    [Fact]
    public void Parse_takes_grouping_category_version_and_types()
    {
        // A leading BOM is prepended, so Parse must skip it.
        var meta = PartAtom.Parse(Encoding.UTF8.GetBytes("\uFEFF" + RfaWriter.Atom("Окна", "2022", "A", "B")));

        Assert.Equal("Окна", meta.Category);
        Assert.Equal("2022", meta.RevitVersion);
        Assert.Equal(new[] { "A", "B" }, meta.Types.Select(t => t.Name));
        Assert.Equal(2, meta.VariationCount);         // нет variationCount — по числу типов
        // RfaWriter gives every type a single parameter, Ширина 900 mm.
        var width = meta.Types[0].Params.Single();
        Assert.Equal(("Ширина", "900", "mm"), (width.Name, width.Value, width.Units));
    }

    [Fact]
    public void Broken_or_missing_atom_gives_empty_meta()
    {
        // Malformed XML and null input both give empty metadata instead of an exception.
        Assert.True(PartAtom.Parse(Encoding.UTF8.GetBytes("<entry><oops")).IsEmpty);
        Assert.True(PartAtom.Parse(null).IsEmpty);
    }

    /// <summary>
    /// The first case starts with 2009, outside 2010–2099, so the later 2024 is taken; the text is
    /// UTF-16 as in the file's stream.
    /// </summary>
    [Theory]
    [InlineData("Autodesk Revit 2009 ... Format: 2024", "2024")]
    [InlineData("нет года", "")]
    public void Version_is_first_year_2010_2099_of_basic_info(string text, string year)
        => Assert.Equal(year, PartAtom.VersionFromBasicInfo(Encoding.Unicode.GetBytes(text)));
}
