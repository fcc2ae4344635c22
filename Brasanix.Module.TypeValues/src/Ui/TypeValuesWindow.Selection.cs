using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Brasanix.Core.Ui;
using Brasanix.Module.TypeValues.Engine;

namespace Brasanix.Module.TypeValues.Ui;

/// <summary>
/// Правая кнопка и выделенные ячейки листа.
/// </summary>
public partial class TypeValuesWindow : IBrasanixSheet
{
    /// <summary>
    /// Правая кнопка на имени показывает меню типоразмера, на ячейке значения — меню выделения.
    /// Ячейка вне выделения сначала становится выделенной.
    /// </summary>
    private void Sheet_RightDown(object sender, MouseButtonEventArgs e)
    {
        if (CellUnder(e.OriginalSource as DependencyObject) is not DataGridCell cell
            || cell.DataContext is not TypeRow row)
        {
            Sheet.ContextMenu = null;
            return;
        }
        if (cell.Column == NameColumn)
        {
            Sheet.ContextMenu = RowMenu(row);
            return;
        }
        // Right-clicking outside the selection replaces it with the clicked cell, so the menu acts
        // on what is under the mouse.
        if (!Sheet.SelectedCells.Any(c => c.Item == row && c.Column == cell.Column))
        {
            Sheet.SelectedCells.Clear();
            Sheet.CurrentCell = new DataGridCellInfo(row, cell.Column);
            Sheet.SelectedCells.Add(Sheet.CurrentCell);
        }
        Sheet.ContextMenu = SelMenu();
    }

    /// <summary>Ячейка листа — ближайший визуальный предок источника события.</summary>
    private static DataGridCell? CellUnder(DependencyObject? source)
    {
        // The event source is usually an element inside the cell, so the walk goes up the visual
        // tree to the cell.
        while (source is not null && source is not DataGridCell)
        {
            source = VisualTreeHelper.GetParent(source);
        }
        return source as DataGridCell;
    }

    private ValueCell? CurrentCell()
    {
        var column = Index(Sheet.CurrentCell.Column);
        return column < 0 ? null : (Sheet.CurrentCell.Item as TypeRow)?[column];
    }

    /// <summary>
    /// Only valid cells that resolve to a value cell are kept; nulls are dropped.
    /// </summary>
    private List<ValueCell> Selected() => Sheet.SelectedCells
        .Where(c => c.IsValid)
        .Select(c => (c.Item as TypeRow)?[Index(c.Column)])
        .Where(c => c is not null)
        .Select(c => c!)
        .ToList();

    /// <summary>Столбец листа по индексу параметра.</summary>
    internal DataGridColumn? ColumnAt(int index) => Sheet.Columns.FirstOrDefault(c => Index(c) == index);
}
