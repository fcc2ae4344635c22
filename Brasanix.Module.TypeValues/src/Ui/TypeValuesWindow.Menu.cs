/*
 * Context menus of the sheet: for selected value cells, for a type row, and for a column header.
 * Item wraps each action in a styled MenuItem, optionally disabled and with a tooltip that stays
 * readable when disabled; Menu and Line supply the shared styles. The menus route into window
 * operations such as Batch, ClearCells, RevertCells, Rename, Duplicate, Delete and MakeCurrent.
 * ColMenu_Click also reaches the formula editor through BrasanixBridge.
 */
using System.Windows;
using System.Windows.Controls;
using Brasanix.Core;

namespace Brasanix.Module.TypeValues.Ui;

/// <summary>Контекстные меню листа: выделенных ячеек, типоразмера и столбца.</summary>
public partial class TypeValuesWindow
{
    private ContextMenu Menu() => new() { Style = (Style)FindResource("Ctx") };

    private MenuItem Item(string header, Action go, bool enabled = true, string? tip = null, bool danger = false)
    {
        var item = new MenuItem { Header = header, Style = (Style)FindResource(danger ? "CtxItemDanger" : "CtxItem"), IsEnabled = enabled, ToolTip = tip };
        // ShowOnDisabled lets the reason be read on a disabled item; the same tooltip also shows
        // when the item is enabled.
        if (tip is not null)
        {
            ToolTipService.SetShowOnDisabled(item, true);
        }
        item.Click += (_, _) => go();
        return item;
    }

    private Separator Line() => new() { Style = (Style)FindResource("CtxSep") };

    // --- Ячейки ---------------------------------------------------------------

    /// <summary>
    /// Меню выделенных ячеек: задать, прибавить, умножить, округлить, очистить, вернуть как было.
    /// </summary>
    private ContextMenu SelMenu()
    {
        var selected = Selected();
        // «Прибавить», «Умножить» и «Округлить» доступны, только когда все выделенные ячейки числовые.
        var numeric = selected.Count > 0 && selected.All(c => c.Param.Numeric);

        var menu = Menu();
        // Set, Clear and Revert stay enabled even on an empty selection; each of their methods
        // returns early when there are no cells.
        menu.Items.Add(Item("Задать значение…", () => Batch(BatchOp.Set)));
        menu.Items.Add(Item("Прибавить…", () => Batch(BatchOp.Add), numeric, "В выделении есть текстовый столбец, список или «да/нет»"));
        menu.Items.Add(Item("Умножить на…", () => Batch(BatchOp.Multiply), numeric, "В выделении есть текстовый столбец, список или «да/нет»"));
        menu.Items.Add(Item("Округлить до…", () => Batch(BatchOp.Round), numeric, "В выделении есть текстовый столбец, список или «да/нет»"));

        menu.Items.Add(Line());
        menu.Items.Add(Item("Очистить", ClearCells));
        menu.Items.Add(Item("Вернуть как было", RevertCells));
        return menu;
    }

    /// <summary>
    /// Меню типоразмера: переименовать, дублировать, удалить или восстановить, сделать текущим.
    /// </summary>
    private ContextMenu RowMenu(TypeRow row)
    {
        var menu = Menu();
        menu.Items.Add(Item("Переименовать", () => Rename(row), !row.IsDeleted));
        menu.Items.Add(Item("Дублировать", () => Duplicate(row), !row.IsDeleted));
        if (row.IsDeleted)
        {
            // Restoring gets its own undo step and rechecks names, because the restored name may
            // now clash with another row.
            menu.Items.Add(Item("Восстановить", () => { Push(); row.IsDeleted = false; CheckNames(); }));
        }
        else
        {
            menu.Items.Add(Item("Удалить", () => Delete(row), danger: true));
        }
        menu.Items.Add(Line());
        // Disabled for deleted rows, the current row and unsaved rows; a tooltip is given only for
        // the unsaved case.
        menu.Items.Add(Item("Сделать текущим", () => MakeCurrent(row), !row.IsDeleted && !row.IsCurrent && !row.IsNew, row.IsNew ? "Типоразмера ещё нет в семействе" : null));
        return menu;
    }

    // --- Столбец --------------------------------------------------------------

    /// <summary>
    /// Меню заголовка столбца: ширина по умолчанию, выделить столбец и, если параметр
    /// ведётся по формуле, открыть её в редакторе формул.
    /// </summary>
    private void ColMenu_Click(object sender, RoutedEventArgs e)
    {
        // Marking the click handled keeps it from bubbling to the sheet-level Head_Click handler.
        e.Handled = true;
        if (sender is not FrameworkElement { Tag: ColumnHead { Param: not null } head } element)
        {
            return;
        }
        var menu = Menu();
        menu.Items.Add(Item("Ширина по умолчанию", () => ResetWidth(head)));
        menu.Items.Add(Item("Выделить столбец", () =>
        {
            if (ColumnAt(head.Index) is { } column)
            {
                SelectColumn(column);
            }
        }));
        if (head.Param.ByFormula)
        {
            menu.Items.Add(Line());
            // Bridge availability is checked when the menu opens, and OpenFormula checks it again
            // when the item is clicked.
            menu.Items.Add(Item("Открыть в редакторе формул", () => OpenFormula(head.Param.Name), BrasanixBridge.Has(FormulaBridge), "Модуль «Формулы» не загружен"));
        }
        menu.PlacementTarget = element;
        menu.IsOpen = true;
    }

    private void ResetWidth(ColumnHead head)
    {
        _widths.Remove(head.Param.Name);
        if (ColumnAt(head.Index) is { } column)
        {
            // The stored width was removed above, so later rebuilds also fall back to the default.
            column.Width = new(head.Param.DefaultWidth);
        }
    }

    /// <summary>
    /// Открыть формулу параметра в редакторе модуля «Формулы» через мост.
    /// </summary>
    private void OpenFormula(string param)
    {
        if (!BrasanixBridge.Has(FormulaBridge))
        {
            Note("Модуль «Формулы» не загружен", true);
            return;
        }
        // The call takes the document and the parameter name; the reload or the advice below
        // follows once the call returns.
        BrasanixBridge.Call(FormulaBridge, _doc, param);
        // Без незаписанных правок значения перечитываются сразу, иначе — только совет.
        if (DirtyTypes == 0)
        {
            // Reloading replaces all rows and would drop unsaved edits, so it runs only when
            // DirtyTypes is 0.
            Load();
            Note("Значения перечитаны");
        }
        else
        {
            Note("Формулы могли измениться — запишите правки и откройте окно заново");
        }
    }
}
