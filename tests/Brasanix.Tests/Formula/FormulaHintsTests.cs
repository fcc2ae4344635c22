/*
 * Checks that the size_lookup hint follows the caret through the arguments, skipping commas inside
 * a nested if and reading an unfinished quoted column name.
 */
using System.Linq;
using Brasanix.Module.Formula.Engine;

namespace Brasanix.Tests.Formula;

public class FormulaHintsTests
{
    [Fact]
    public void SizeLookupHintFollowsTheCaretThroughArguments()
    {
        var table = SizeTables.Read(FormulaFamily.Make()).Single();
        const string text = "if(Петли, size_lookup(Размеры дверей, \"Высота\", if(Петли, 1, 0), ";
        // With the caret at the end, the nested if(Петли, 1, 0) is closed, so the trailing comma
        // moves to argument 3, the first key, which is the table's Ширина column.
        var spot = SizeLookupHints.At(text, text.Length);

        Assert.Equal((true, 3, "Размеры дверей", "Высота"), (spot.Inside, spot.Arg, spot.Table, spot.Column));
        Assert.Equal("ключ 1: Ширина", SizeLookupHints.Title(spot.Arg, table));
        Assert.Equal("Ширина", SizeLookupHints.Schema(spot, table).Single(p => p.Current).Text);
        // Position 4 is inside the outer if, before size_lookup begins.
        Assert.False(SizeLookupHints.At(text, 4).Inside);

        const string quoted = "size_lookup(Размеры дверей, \"Выс";
        spot = SizeLookupHints.At(quoted, quoted.Length);
        Assert.Equal((true, 1, "Выс"), (spot.Inside, spot.Arg, spot.Column));
    }
}
