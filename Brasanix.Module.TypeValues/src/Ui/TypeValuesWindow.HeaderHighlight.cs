using System.Windows;
using System.Windows.Controls;
using Brasanix.Core;
using Brasanix.Core.Ui;

namespace Brasanix.Module.TypeValues.Ui;

/// <summary>
/// Подсветка заголовка столбца текущей ячейки.
/// </summary>
public partial class TypeValuesWindow
{
    /// <summary>
    /// Текущая ячейка сменилась — активным становится заголовок её столбца.
    /// </summary>
    private void Sheet_CellChanged(object sender, EventArgs e)
    {
        // During rebuilds the headers are stale, so highlighting waits until the rebuild ends.
        if (_suppress)
        {
            return;
        }
        var head = Sheet.CurrentCell.Column?.Header as ColumnHead;
        foreach (var column in _heads)
        {
            column.Active = ReferenceEquals(column, head);
        }
    }
}
