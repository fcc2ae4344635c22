using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Brasanix.Module.TypeValues.Engine;

namespace Brasanix.Module.TypeValues.Ui;

/// <summary>Чипы рода значения, поиск по параметрам и типоразмерам, сортировка и выделение столбца или строки.</summary>
public partial class TypeValuesWindow
{
    private void Chip_Click(object sender, RoutedEventArgs e)
    {
        // Any other sender means the dimensions chip.
        _chip = sender == ChipText ? ValueChip.Text
            : sender == ChipBool ? ValueChip.YesNo
            : sender == ChipList ? ValueChip.Choice
            : sender == ChipAll ? ValueChip.All
            : ValueChip.Dimension;
        // Заданная вручную ширина переживает пересборку столбцов.
        KeepWidths();
        BuildColumns();
    }

    /// <summary>
    /// «Только различающиеся» — скрыть столбцы, где у всех неудалённых типоразмеров одно значение.
    /// </summary>
    private void OnlyDiff_Click(object sender, RoutedEventArgs e)
    {
        KeepWidths();
        BuildColumns();
    }

    private void ColSearch_Changed(object sender, TextChangedEventArgs e)
    {
        ColSearchHint.Visibility = ColSearch.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        KeepWidths();
        BuildColumns();
    }

    private void RowSearch_Changed(object sender, TextChangedEventArgs e)
    {
        RowSearchHint.Visibility = RowSearch.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Row search only refilters rows; the columns stay as they are.
        _view.Refresh();
        ShowEmpty(_heads.Count);
    }

    /// <summary>
    /// Поиск типоразмеров по имени; типоразмер без имени ищется как «без имени».
    /// </summary>
    private bool RowVisible(object item)
    {
        if (item is not TypeRow row)
        {
            return false;
        }
        var query = (RowSearch.Text ?? string.Empty).Trim();
        if (query.Length == 0)
        {
            return true;
        }
        // A row with an empty name can be found by searching for "без имени".
        var name = row.Name.Length == 0 ? "без имени" : row.Name;
        return name.IndexOf(query, StringComparison.CurrentCultureIgnoreCase) >= 0;
    }

    /// <summary>
    /// Сортировка по столбцу: первый щелчок — по возрастанию, второй — по убыванию, третий сбрасывает.
    /// </summary>
    private void Sort_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if ((sender as FrameworkElement)?.Tag is not ColumnHead column)
        {
            return;
        }
        // A new column sorts ascending, a second click sorts descending, and a third click clears
        // the sort.
        if (!ReferenceEquals(_sortBy, column))
        {
            _sortBy = column;
            _sortDown = false;
        }
        else if (!_sortDown)
        {
            _sortDown = true;
        }
        else
        {
            _sortBy = null;
            _sortDown = false;
        }
        foreach (var head in _heads)
        {
            head.Sort = string.Empty;
        }
        if (_sortBy is not null)
        {
            _sortBy.Sort = _sortDown ? "sort-desc" : "sort-asc";
        }
        Resort();
    }

    /// <summary>
    /// Переставить строки по текущей сортировке; без неё — в исходном порядке.
    /// </summary>
    private void Resort()
    {
        var order = _sortBy is null
            ? _rows.OrderBy(r => r.Order).ToList()
            : Sorted(_sortBy.Index, _sortBy.Param);
        // Moves are made in place, so selection and row objects survive. Muting keeps CellChanged
        // from reacting to each move.
        _suppress = true;
        for (var i = 0; i < order.Count; i++)
        {
            var from = _rows.IndexOf(order[i]);
            if (from != i)
            {
                _rows.Move(from, i);
            }
        }
        _suppress = false;
    }

    private List<TypeRow> Sorted(int index, TypeParam? param)
    {
        Comparison<TypeRow> compare = param is { Numeric: true }
            ? (a, b) => Nullable.Compare(a[index]?.Number(), b[index]?.Number())
            : (a, b) => string.Compare(a[index]?.Text ?? string.Empty, b[index]?.Text ?? string.Empty, StringComparison.CurrentCulture);
        var sorted = _rows.ToList();
        sorted.Sort((a, b) =>
        {
            var value = compare(a, b);
            // Равные значения — в исходном порядке, а не в случайном.
            return value != 0 ? value : a.Order.CompareTo(b.Order);
        });
        if (_sortDown)
        {
            sorted.Reverse();
        }
        return sorted;
    }

    /// <summary>
    /// Щелчок по заголовку столбца параметра выделяет весь столбец.
    /// </summary>
    private void Head_Click(object sender, RoutedEventArgs e)
    {
        // Only a click whose source is the header itself counts; the name column is excluded.
        if (e.OriginalSource is not DataGridColumnHeader { Column: { } column } || column == NameColumn)
        {
            return;
        }
        SelectColumn(column);
        e.Handled = true;
    }

    /// <summary>
    /// Выделить столбец во всех видимых строках.
    /// </summary>
    private void SelectColumn(DataGridColumn column)
    {
        Sheet.SelectedCells.Clear();
        // Only rows that pass the row filter are selected.
        foreach (var row in _view.Cast<object>())
        {
            Sheet.SelectedCells.Add(new(row, column));
        }
        if (_view.Cast<object>().FirstOrDefault() is { } first)
        {
            Sheet.CurrentCell = new(first, column);
        }
        Sheet.Focus();
    }

    /// <summary>
    /// Выделить все ячейки значений строки, без столбца имени.
    /// </summary>
    private void SelectRow(TypeRow row)
    {
        Sheet.SelectedCells.Clear();
        // Skip(1) leaves out the name column.
        foreach (var column in Sheet.Columns.Skip(1))
        {
            Sheet.SelectedCells.Add(new(row, column));
        }
        if (Sheet.Columns.Skip(1).FirstOrDefault() is { } first)
        {
            Sheet.CurrentCell = new(row, first);
        }
        Sheet.Focus();
    }
}
