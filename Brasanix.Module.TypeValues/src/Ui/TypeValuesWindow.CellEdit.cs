/*
 * Inline editing in the sheet, split across three grid events. Sheet_BeginEdit records a
 * whole-table snapshot and the old text, and Sheet_PrepareEdit sets up the text box of the name
 * editor. Sheet_CellEditEnding defers its comparison until the binding has written the new value
 * and pushes the stored snapshot only if the text differs. CheckNames then recomputes the name
 * errors that RefreshFooter and Write_Click use to gate writing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Brasanix.Module.TypeValues.Engine;

namespace Brasanix.Module.TypeValues.Ui;

/// <summary>
/// Правка ячейки прямо в листе: снимок для отмены берётся до правки, сравнение — после неё.
/// </summary>
public partial class TypeValuesWindow
{
    private void Sheet_BeginEdit(object sender, DataGridBeginningEditEventArgs e)
    {
        if (e.Row?.Item is not TypeRow row)
        {
            return;
        }
        // Строку, помеченную к удалению, не правят.
        if (row.IsDeleted)
        {
            e.Cancel = true;
            return;
        }
        // Index −1 means the name column, so the remembered old value is the row name; otherwise
        // it is the cell text, with a null cell read as empty.
        var index = Index(e.Column);
        _editStep = Snap();
        _editWas = index < 0 ? row.Name : row[index]?.Text ?? string.Empty;
    }

    private void Sheet_PrepareEdit(object sender, DataGridPreparingCellForEditEventArgs e)
    {
        // Only the name column is set up here; value columns keep the grid's default editing
        // behavior.
        if (e.Column != NameColumn || FindBox(e.EditingElement) is not { } box)
        {
            return;
        }
        // Правка, начатая вводом символа, начинается с этого символа; иначе имя выделяется целиком.
        if (e.EditingEventArgs is TextCompositionEventArgs { Text.Length: > 0 } typed)
        {
            // Typing «A» on a selected name starts editing with the text «A» and the caret after
            // it, not with the old name.
            box.Text = typed.Text;
            box.CaretIndex = box.Text.Length;
        }
        else
        {
            box.SelectAll();
        }
        box.Focus();
    }

    /// <summary>Первое поле ввода в визуальном дереве элемента правки.</summary>
    private static TextBox? FindBox(FrameworkElement? element)
    {
        // Depth-first search: the element itself first, then each child in order. Children that
        // are not FrameworkElement are passed on as null and yield null.
        if (element is TextBox box)
        {
            return box;
        }
        if (element is null)
        {
            return null;
        }
        var count = VisualTreeHelper.GetChildrenCount(element);
        for (var i = 0; i < count; i++)
        {
            if (FindBox(VisualTreeHelper.GetChild(element, i) as FrameworkElement) is { } found)
            {
                return found;
            }
        }
        return null;
    }

    private void Sheet_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
    {
        if (e.Row?.Item is not TypeRow row)
        {
            return;
        }
        var index = Index(e.Column);
        // Copied into locals before _editStep is cleared, because the deferred callback runs
        // later, when another edit may already have replaced the fields.
        var step = _editStep;
        var was = _editWas;
        _editStep = null;
        // Значение попадает в строку после окончания правки — сравнение откладывается.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            var now = index < 0 ? row.Name : row[index]?.Text ?? string.Empty;
            // Without a begin-edit snapshot no undo step is added. Ordinal comparison makes a
            // change in letter case count as an edit.
            if (step is not null && !string.Equals(was, now, StringComparison.Ordinal))
            {
                Push(step);
            }
            CheckNames();
            RefreshFooter();
        }), DispatcherPriority.Background);
    }

    /// <summary>
    /// Пустые и повторяющиеся имена неудалённых типоразмеров получают текст ошибки.
    /// </summary>
    internal void CheckNames()
    {
        foreach (var row in _rows)
        {
            if (row.IsDeleted)
            {
                row.NameError = null;
            }
            else if (row.Name.Length == 0)
            {
                // An empty name is an error for new rows and for rows that had a saved name; a row
                // whose saved name is also empty gets no error.
                row.NameError = row.IsNew || row.SavedName.Length > 0 ? "Имя типоразмера не может быть пустым" : null;
            }
            else
            {
                // Duplicates are compared case-insensitively in the current culture, so «Тип 1»
                // and «тип 1» both get the error. Deleted rows are ignored on both sides.
                var same = _rows.Any(other => other != row && !other.IsDeleted && string.Equals(other.Name, row.Name, StringComparison.CurrentCultureIgnoreCase));
                row.NameError = same ? "Типоразмер с таким именем уже есть" : null;
            }
        }
    }
}
