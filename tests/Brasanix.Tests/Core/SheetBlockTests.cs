/*
 * Splitting copied cells keeps an empty middle row and drops the final line break.
 */
using System.Linq;
using Brasanix.Core.Ui;

namespace Brasanix.Tests.Core;

public class SheetBlockTests
{
    [Fact]
    public void Copied_column_with_an_empty_cell_keeps_its_rows()
        => Assert.Equal(new[] { "600", "", "900" }, BrasanixSheetBlock.Split("600\r\n\r\n900\r\n").Select(r => r.Single()));
}
