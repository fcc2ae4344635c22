/*
 * Undo and redo, keyboard shortcuts, block clipboard and fill operations, and mouse toggling in
 * the sheet. Undo works on whole-table snapshots: Snap records the row objects with their names,
 * new/deleted flags and every cell's text, Push stores one on _undo and clears _redo, and Restore
 * writes a snapshot back into the same row objects. Undo and Redo each save the current state to
 * the opposite stack before restoring. Block operations go to BrasanixSheetBlock with the window
 * as IBrasanixSheet and run inside Bulk.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Brasanix.Core;
using Brasanix.Core.Ui;

namespace Brasanix.Module.TypeValues.Ui;

/// <summary>
/// Отмена и возврат, клавиатура листа, блочные операции с буфером и щелчок по ячейке.
/// </summary>
public partial class TypeValuesWindow
{
    private void Push() => Push(Snap());

    /// <summary>
    /// Any new change invalidates redo. The stack is capped at UndoDepth (60), so the 61st push
    /// drops the oldest step.
    /// </summary>
    private void Push(Step step)
    {
        _undo.Add(step);
        _redo.Clear();
        while (_undo.Count > UndoDepth)
        {
            _undo.RemoveAt(0);
        }
    }

    private static Step Take(List<Step> steps)
    {
        var step = steps[^1];
        steps.RemoveAt(steps.Count - 1);
        return step;
    }

    /// <summary>
    /// New lists hold the row references together with the names, flags and texts read now, so
    /// later edits to the rows do not alter these lists.
    /// </summary>
    private Step Snap() => new()
    {
        Rows = [.. _rows],
        Names = [.. _rows.Select(r => r.Name)],
        New = [.. _rows.Select(r => r.IsNew)],
        Deleted = [.. _rows.Select(r => r.IsDeleted)],
        Values = [.. _rows.Select(r => r.Cells.Select(c => c?.Text ?? string.Empty).ToArray())],
    };

    private void Restore(Step step)
    {
        _suppress = true;
        // Rows are reinstated as the stored objects, which brings back rows removed since the
        // snapshot, such as a deleted new row, with their cell objects.
        _rows.Clear();
        for (var i = 0; i < step.Rows.Count; i++)
        {
            var row = step.Rows[i];
            row.Name = step.Names[i];
            row.IsNew = step.New[i];
            row.IsDeleted = step.Deleted[i];
            // Stops at the shorter of the row's cells and the stored values.
            for (var c = 0; c < row.Cells.Length && c < step.Values[i].Length; c++)
            {
                row.Cells[c]?.Load(step.Values[i][c]);
            }
            _rows.Add(row);
        }
        _suppress = false;
        CheckNames();
        _view.Refresh();
        ShowEmpty(_heads.Count);
        RefreshFooter();
    }

    private void Undo()
    {
        if (_undo.Count == 0)
        {
            return;
        }
        // The current state goes to redo before restoring, so Redo can come back to it.
        _redo.Add(Snap());
        Restore(Take(_undo));
    }

    private void Redo()
    {
        if (_redo.Count == 0)
        {
            return;
        }
        _undo.Add(Snap());
        Restore(Take(_redo));
    }

    private void RevertAll_Click(object sender, RoutedEventArgs e)
    {
        // With no changed types there is nothing to revert and no undo step is taken.
        if (DirtyTypes == 0)
        {
            return;
        }
        Push();
        _suppress = true;
        // Новый типоразмер не существует — вернуть «как было» нечего, его просто убирают.
        foreach (var row in _rows.Where(r => r.IsNew).ToList())
        {
            _rows.Remove(row);
        }
        // Remaining rows get their saved name back, lose the deletion mark and have every cell
        // reverted.
        foreach (var row in _rows)
        {
            row.Name = row.SavedName;
            row.IsDeleted = false;
            foreach (var cell in row.Cells)
            {
                cell?.Revert();
            }
        }
        _suppress = false;
        CheckNames();
        _view.Refresh();
        ShowEmpty(_heads.Count);
        RefreshFooter();
        Note("Правки отменены");
    }

    // Горячие клавиши работают вне поля редактирования — внутри поля клавиши принадлежат ему.
    private void Sheet_Key(object sender, KeyEventArgs e)
    {
        if (e.OriginalSource is TextBox or ComboBox)
        {
            return;
        }
        // With Ctrl held, unlisted keys return unhandled, so Ctrl+Delete or Ctrl+Space do not
        // reach the handling below.
        if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
        {
            switch (e.Key)
            {
                case Key.C:
                    CopyBlock();
                    e.Handled = true;
                    return;
                case Key.V:
                    PasteBlock();
                    e.Handled = true;
                    return;
                case Key.D:
                    FillDown();
                    e.Handled = true;
                    return;
                case Key.R:
                    FillRight();
                    e.Handled = true;
                    return;
                case Key.Z:
                    Undo();
                    e.Handled = true;
                    return;
                case Key.Y:
                    Redo();
                    e.Handled = true;
                    return;
            }
            return;
        }
        // Delete and Backspace clear the whole selection, not only the current cell.
        if (e.Key == Key.Delete || e.Key == Key.Back)
        {
            ClearCells();
            e.Handled = true;
            return;
        }
        // Пробел переключает ячейку «да/нет».
        if (e.Key == Key.Space)
        {
            var cell = CurrentCell();
            if (cell is { Param.Kind: BrasanixParamKind.YesNo, Locked: false })
            {
                Push();
                cell.Flag = !cell.Flag;
                e.Handled = true;
            }
        }
    }

    /// <summary>Блок выделения в буфер как таблица.</summary>
    private void CopyBlock()
    {
        var done = BrasanixSheetBlock.Copy(Sheet, this);
        if (done > 0)
        {
            Note($"Скопировано ячеек: {done}");
        }
    }

    private void PasteBlock()
    {
        // Pasting starts at the current cell, so the name column or no current cell (both Index
        // −1) is rejected before the clipboard is read.
        if (Index(Sheet.CurrentCell.Column) < 0)
        {
            Note("Вставлять некуда: встаньте на ячейку значения", true);
            return;
        }
        string text;
        try
        {
            // A clipboard read that throws is logged and ends the paste before any undo step is
            // pushed.
            text = Clipboard.GetText();
        }
        catch (Exception e)
        {
            BrasanixLog.Write($"значения типов: буфер не прочитался — {e.Message}");
            return;
        }
        var block = BrasanixSheetBlock.Split(text);
        if (block.Count == 0)
        {
            return;
        }
        Push();
        BrasanixBlockResult? result = null;
        Bulk(() => result = BrasanixSheetBlock.Paste(Sheet, this, block));
        // Bulk runs the delegate synchronously, so result is set here. Dropped takes precedence in
        // the message and alone turns it red; refusals are mentioned only when nothing was
        // dropped.
        Note(result!.Dropped > 0
            ? $"Вставлено {result.Written} · не поместилось {result.Dropped}"
            : result.Refused > 0
                ? $"Вставлено {result.Written} · пропущено {result.Refused} по формуле"
                : $"Вставлено {result.Written}", result.Dropped > 0);
        RefreshFooter();
    }

    private void FillDown()
    {
        // Fewer than two selected rows leaves nothing to fill, so no undo step is pushed.
        if (BrasanixSheetBlock.SelectedRows(Sheet).Count < 2)
        {
            return;
        }
        Push();
        BrasanixBlockResult? result = null;
        Bulk(() => result = BrasanixSheetBlock.FillDown(Sheet, this));
        Report(result!);
    }

    private void FillRight()
    {
        if (BrasanixSheetBlock.SelectedColumns(Sheet, this).Count < 2)
        {
            return;
        }
        Push();
        BrasanixBlockResult? result = null;
        Bulk(() => result = BrasanixSheetBlock.FillRight(Sheet, this));
        Report(result!);
    }

    private void Bulk(Action go)
    {
        // The finally block clears _suppress even if go throws; after a normal run the footer is
        // refreshed once.
        _suppress = true;
        try
        {
            go();
        }
        finally
        {
            _suppress = false;
        }
        RefreshFooter();
    }

    private void Report(BrasanixBlockResult result)
    {
        Note(result.Refused > 0
            ? $"Заполнено {result.Written} · пропущено {result.Refused} по формуле"
            : $"Заполнено {result.Written}");
        RefreshFooter();
    }

    /// <summary>Щелчок по имени выделяет строку, двойной — переименовывает; щелчок по ячейке «да/нет» её переключает.</summary>
    private void Sheet_LeftDown(object sender, MouseButtonEventArgs e)
    {
        if (CellUnder(e.OriginalSource as DependencyObject) is not DataGridCell cell
            || cell.DataContext is not TypeRow row)
        {
            return;
        }
        // Plain clicks on the name column select the row or, on a double click, start renaming.
        // With Ctrl or Shift the click falls through to the grid's own selection.
        if (cell.Column == NameColumn && (Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) == 0)
        {
            if (e.ClickCount > 1)
            {
                Rename(row);
            }
            else
            {
                SelectRow(row);
            }
            e.Handled = true;
            return;
        }
        // С Ctrl или Shift щелчок только расширяет выделение.
        if ((Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) != 0)
        {
            return;
        }
        // The second click of a double click is left to the grid, so a yes/no cell toggles once,
        // not twice.
        if (e.ClickCount > 1)
        {
            return;
        }
        var index = Index(cell.Column);
        var value = index >= 0 ? row[index] : null;
        // Only unlocked yes/no cells toggle, each toggle with its own undo step.
        if (value is { Param.Kind: BrasanixParamKind.YesNo, Locked: false })
        {
            Push();
            value.Flag = !value.Flag;
            RefreshFooter();
        }
    }
}
