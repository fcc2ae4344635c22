/*
 * Builds the parameter columns of the sheet from the current snapshot. BuildColumns removes every
 * column except the first (name) one, asks VisibleColumns for the parameter indexes that pass the
 * kind chip, the name search and «Только различающиеся», and creates one column each through
 * MakeColumn and Column. Widths set by hand are kept in _widths by parameter name through
 * KeepWidths and reapplied by WidthOf. _heads collects the header objects that sorting, header
 * highlighting, the block helper and export work from.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Brasanix.Core;
using Brasanix.Module.TypeValues.Engine;

namespace Brasanix.Module.TypeValues.Ui;

/// <summary>Столбцы параметров: отбор, построение, ширина и счётчики чипов.</summary>
public partial class TypeValuesWindow
{
    /// <summary>Пересобрать столбцы параметров; столбец имени остаётся первым.</summary>
    private void BuildColumns()
    {
        // Silences RowChanged and Sheet_CellChanged while columns are removed and added.
        _suppress = true;
        while (Sheet.Columns.Count > 1)
        {
            Sheet.Columns.RemoveAt(Sheet.Columns.Count - 1);
        }
        _heads.Clear();
        var visible = VisibleColumns();
        // Starting from an empty group, the first column counts as a group start whenever its
        // group name is not empty.
        var group = string.Empty;
        foreach (var index in visible)
        {
            var param = _snap.Params[index];
            // Groups are detected by consecutive equal names, so a group split by a filter or by
            // parameter order starts again each time it reappears.
            var groupStart = !string.Equals(group, param.Group, StringComparison.Ordinal);
            group = param.Group;
            Sheet.Columns.Add(MakeColumn(index, param, groupStart));
        }
        _suppress = false;
        // The count lets ShowEmpty switch to the «no column matches» state when the filters leave
        // nothing.
        ShowEmpty(visible.Count);
    }

    /// <summary>Параметры, прошедшие чип рода, поиск по имени и «Только различающиеся».</summary>
    private List<int> VisibleColumns()
    {
        var query = (ColSearch.Text ?? string.Empty).Trim();
        var live = _rows.Where(r => !r.IsDeleted).ToList();
        var visible = new List<int>();
        for (var i = 0; i < _snap.Params.Count; i++)
        {
            var param = _snap.Params[i];
            if (_chip != ValueChip.All && param.Chip != _chip)
            {
                continue;
            }
            if (query.Length > 0 && param.Name.IndexOf(query, StringComparison.CurrentCultureIgnoreCase) < 0)
            {
                continue;
            }
            if (OnlyDiff.IsChecked == true && Same(live, i))
            {
                continue;
            }
            visible.Add(i);
        }
        return visible;
    }

    /// <summary>
    /// Called with non-deleted rows only. With fewer than two such rows every column counts as the
    /// same and is hidden when the checkbox is on.
    /// </summary>
    private static bool Same(List<TypeRow> rows, int column)
    {
        if (rows.Count < 2)
        {
            return true;
        }
        // The comparison is ordinal on the displayed text, with a missing cell read as empty, so
        // «1.0» and «1» count as different.
        var first = rows[0][column]?.Text ?? string.Empty;
        return rows.All(r => string.Equals(r[column]?.Text ?? string.Empty, first, StringComparison.Ordinal));
    }

    private DataGridColumn MakeColumn(int index, TypeParam param, bool groupStart)
    {
        var head = new ColumnHead
        {
            Index = index,
            Param = param,
            Group = groupStart ? param.Group : string.Empty,
            GroupStart = groupStart,
            Title = param.Name,
            Caption = param.Caption,
            Locked = !param.Editable,
            Tip = param.Tip(),
        };
        // Сортировка переживает пересборку столбцов.
        if (_sortBy is not null && _sortBy.Index == index)
        {
            head.Sort = _sortDown ? "sort-desc" : "sort-asc";
            // The new head object replaces the old one in _sortBy, because _heads was cleared and
            // Sort_Click compares heads by reference.
            _sortBy = head;
        }
        // The path indexes the row by parameter index, e.g. «[3]», and the suffixes «.Text»,
        // «.Flag» and «.Tip» reach properties of that cell.
        var path = $"[{index}]";
        var column = Column(path, param);
        column.Header = head;
        column.HeaderStringFormat = null;
        column.Width = new DataGridLength(WidthOf(param));
        column.MinWidth = 48;
        // Each cell's Tag is bound to its ValueCell and its tooltip to the cell's Tip, on top of
        // the shared GridMark style.
        var cellStyle = new Style(typeof(DataGridCell), (Style)FindResource("GridMark"));
        cellStyle.Setters.Add(new Setter(FrameworkElement.TagProperty, new Binding(path)));
        cellStyle.Setters.Add(new Setter(FrameworkElement.ToolTipProperty, new Binding(path + ".Tip")));
        column.CellStyle = cellStyle;
        _heads.Add(head);
        return column;
    }

    private DataGridColumn Column(string path, TypeParam param)
    {
        // Yes/no columns are read-only checkboxes; toggling goes through Sheet_Key and
        // Sheet_LeftDown, which push an undo step for each toggle.
        if (param.Kind == BrasanixParamKind.YesNo)
        {
            return new DataGridCheckBoxColumn
            {
                Binding = new Binding(path + ".Flag"),
                ElementStyle = (Style)FindResource("CellFlag"),
                IsReadOnly = true,
            };
        }
        // A choice parameter gets a drop-down only when it is editable and has options; otherwise
        // it falls through to a text column.
        if (param.Kind == BrasanixParamKind.Choice && param.Editable && param.Options.Count > 0)
        {
            return new DataGridComboBoxColumn
            {
                SelectedItemBinding = new Binding(path + ".Text") { Mode = BindingMode.TwoWay },
                ItemsSource = param.Options,
                ElementStyle = (Style)FindResource("CellPick"),
                EditingElementStyle = (Style)FindResource("CellPickEdit"),
            };
        }
        var locked = !param.Editable;
        return new DataGridTextColumn
        {
            Binding = new Binding(path + ".Text") { Mode = BindingMode.TwoWay },
            ElementStyle = (Style)FindResource(locked
                ? param.Numeric ? "CellLockNum" : "CellLock"
                : param.Numeric ? "CellNum" : "CellText"),
            EditingElementStyle = (Style)FindResource(param.Numeric ? "CellEditNum" : "CellEditText"),
            IsReadOnly = locked,
        };
    }

    /// <summary>
    /// A width set by hand wins over the parameter default. It is keyed by name, so it survives
    /// index changes after a reload.
    /// </summary>
    private double WidthOf(TypeParam param)
        => _widths.TryGetValue(param.Name, out var width) ? width : param.DefaultWidth;

    /// <summary>Запомнить текущую ширину столбцов перед пересборкой.</summary>
    private void KeepWidths()
    {
        foreach (var column in Sheet.Columns.Skip(1))
        {
            // Widths of 1 or less are skipped, so a column that was never laid out does not
            // overwrite a stored width.
            if (column.Header is ColumnHead { Param: not null } head && column.ActualWidth > 1)
            {
                _widths[head.Param.Name] = column.ActualWidth;
            }
        }
    }

    private void RefreshChips()
    {
        ChipDim.Tag = Count(ValueChip.Dimension);
        ChipText.Tag = Count(ValueChip.Text);
        ChipBool.Tag = Count(ValueChip.YesNo);
        ChipList.Tag = Count(ValueChip.Choice);
        // The «all» chip shows the total number of parameters, which also counts parameters
        // outside the four kind chips.
        ChipAll.Tag = _snap.Params.Count;
    }

    private int Count(ValueChip chip) => _snap.Params.Count(p => p.Chip == chip);
}
