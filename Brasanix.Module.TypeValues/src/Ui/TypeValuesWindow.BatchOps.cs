/*
 * Bulk edits on the selected value cells: clearing, reverting to the values the window opened
 * with, and the set/add/multiply/round dialog. Each operation takes an undo snapshot with Push,
 * runs its writes inside Bulk so that row change callbacks do not refresh the footer once per
 * cell, and then reports counts through Note. Batch stores the selected cells and the operation in
 * _batchCells and _batchOp when the dialog opens. BatchGo_Click later applies that stored set, so
 * selection changes made while the dialog is visible do not change the target.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Brasanix.Module.TypeValues.Engine;

namespace Brasanix.Module.TypeValues.Ui;

public partial class TypeValuesWindow
{
    /// <summary>Очистить выделенные ячейки; ячейки, которые очистить нельзя, считаются пропущенными.</summary>
    private void ClearCells()
    {
        // Selected maps the grid selection to ValueCell objects and leaves out the name column; an
        // empty result returns here without an undo step.
        var cells = Selected();
        if (cells.Count == 0)
        {
            return;
        }
        Push();
        var done = 0;
        // Clear returns whether the cell accepted clearing, and done counts the true results. With
        // 5 selected and 2 refusing, done is 3 and skipped is 2.
        Bulk(() => done = cells.Count(c => c.Clear()));
        var skipped = cells.Count - done;
        Note(skipped > 0
            ? $"Очищено {done} · пропущено {skipped} по формуле"
            : $"Очищено {done}");
    }

    /// <summary>
    /// Вернуть выделенные редактируемые ячейки к значениям, с которыми окно открылось.
    /// </summary>
    private void RevertCells()
    {
        // Locked cells are filtered out before the emptiness check. A selection of only locked
        // cells returns without an undo step, and the note counts only the cells actually
        // reverted.
        var cells = Selected().Where(c => !c.Locked).ToList();  // редактируемые
        if (cells.Count == 0)
        {
            return;
        }
        Push();
        Bulk(() =>
        {
            foreach (var cell in cells)
            {
                cell.Revert();
            }
        });
        Note($"Вернули как было: {cells.Count}");
    }

    /// <summary>
    /// Открыть диалог пакетной операции над выделенными ячейками. Набор ячеек запоминается
    /// сейчас, чтобы операция применилась ровно к нему.
    /// </summary>
    private void Batch(BatchOp op)
    {
        // Remembered now because BatchGo_Click reads _batchCells, not the selection at the moment
        // of confirming.
        _batchCells = Selected();
        if (_batchCells.Count == 0)
        {
            return;
        }
        _batchOp = op;
        // Counts distinct rows among the selected value cells for the scope line. The name column
        // has Index −1 and is excluded, the same filter RefreshFooter uses.
        var rows = Sheet.SelectedCells
            .Where(c => c.IsValid && Index(c.Column) >= 0)
            .Select(c => c.Item)
            .Distinct()
            .Count();
        BatchTitle.Text = Caption(op);
        BatchFieldLabel.Text = op switch
        {
            BatchOp.Multiply => "Множитель",
            BatchOp.Add => "Прибавить",
            BatchOp.Round => "Знаков после запятой",
            _ => "Новое значение",
        };
        // Round takes its digit count from the BatchDigits picker instead of the text box, so only
        // one of the two is shown.
        BatchValue.Visibility = op == BatchOp.Round ? Visibility.Collapsed : Visibility.Visible;
        BatchDigits.Visibility = op == BatchOp.Round ? Visibility.Visible : Visibility.Collapsed;
        // Multiply prefills 1 and Add prefills 0, values that leave cells unchanged if confirmed
        // as is; Set and Round start empty.
        BatchValue.Text = op == BatchOp.Multiply ? "1" : op == BatchOp.Add ? "0" : string.Empty;
        BatchScope.Text = $"Применится к {_batchCells.Count} {Cells(_batchCells.Count)} в {rows} {Types(rows)}. "
                          + "Ячейки по формуле и только для чтения пропускаются.";
        BatchGo.Content = $"{Verb(op)} ({_batchCells.Count})";
        BatchDialog.Visibility = Visibility.Visible;
        // Focusing with everything selected lets the first keystroke replace the prefilled value.
        BatchValue.Focus();
        BatchValue.SelectAll();
    }

    private static string Caption(BatchOp op) => op switch
    {
        BatchOp.Add => "Прибавить к значению",
        BatchOp.Multiply => "Умножить значение",
        BatchOp.Round => "Округлить значение",
        _ => "Задать значение",
    };

    private static string Verb(BatchOp op) => op switch
    {
        BatchOp.Add => "Прибавить",
        BatchOp.Multiply => "Умножить",
        BatchOp.Round => "Округлить",
        _ => "Задать",
    };

    /// <summary>
    /// Picks the Russian word form after a count. 1, 21 and 101 take «ячейке», while 11, 111 and
    /// counts such as 2 or 5 take «ячейкам».
    /// </summary>
    private static string Cells(int count)
        => count % 10 == 1 && count % 100 != 11 ? "ячейке" : "ячейкам";

    private void BatchClose_Click(object sender, RoutedEventArgs e) => BatchDialog.Visibility = Visibility.Collapsed;

    /// <summary>
    /// Enter confirms exactly as the apply button does; Escape hides the dialog without touching
    /// any cell.
    /// </summary>
    private void BatchValue_Key(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            BatchGo_Click(sender, e);
        }
        if (e.Key == Key.Escape)
        {
            BatchDialog.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Применить пакетную операцию. «Задать» пишет текст как есть, остальные операции считают
    /// от числового значения ячейки; запертые и нечисловые ячейки пропускаются.
    /// </summary>
    private void BatchGo_Click(object sender, RoutedEventArgs e)
    {
        var text = (BatchValue.Text ?? string.Empty).Trim();
        var number = 0.0;
        // Set needs no number: its trimmed text is written as is, even when empty.
        if (_batchOp != BatchOp.Set)
        {
            if (_batchOp == BatchOp.Round)
            {
                // The picker's selected index is used as the number of decimals, and no selection
                // means 0. Index 2 rounds 3.14159 to 3.14.
                number = BatchDigits.SelectedIndex < 0 ? 0 : BatchDigits.SelectedIndex;
            }
            else
            {
                // Parse returns null on non-numeric input. The dialog stays open and nothing is
                // pushed to undo.
                var parsed = TypeNumber.Parse(text);
                if (parsed is null)
                {
                    Note("Значение не число", true);
                    return;
                }
                number = parsed.Value;
            }
        }
        // The snapshot is taken only after the input passed validation, so a rejected value leaves
        // no undo step.
        BatchDialog.Visibility = Visibility.Collapsed;
        Push();
        var done = 0;
        var skipped = 0;
        Bulk(() =>
        {
            foreach (var cell in _batchCells)
            {
                // Locked cells count as skipped without calling Put.
                if (cell.Locked)
                {
                    skipped++;
                    continue;
                }
                if (_batchOp == BatchOp.Set)
                {
                    if (cell.Put(text))
                    {
                        done++;
                    }
                    else
                    {
                        skipped++;
                    }
                    continue;
                }
                // Non-Set operations start from the cell's numeric value; a cell whose Number is
                // null is skipped, not treated as 0.
                var value = cell.Number();
                if (value is null)
                {
                    skipped++;
                    continue;
                }
                // Value 12.5 with Add 2 gives 14.5 and with Multiply 2 gives 25; 12.46 with Round
                // 1 gives 12.5. The default arm is Round because Set has already continued above.
                var result = _batchOp switch
                {
                    BatchOp.Add => value.Value + number,
                    BatchOp.Multiply => value.Value * number,
                    _ => Math.Round(value.Value, (int)number),
                };
                // The result is formatted by TypeNumber.Text and written through Put, which can
                // still refuse it; a refusal counts as skipped.
                if (cell.Put(TypeNumber.Text(result)))
                {
                    done++;
                }
                else
                {
                    skipped++;
                }
            }
        });
        if (skipped > 0)
        {
            Note($"Заполнено {done} · пропущено {skipped} по формуле");
        }
        else
        {
            Note($"Заполнено {done}");
        }
    }
}
