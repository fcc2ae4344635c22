/*
 * Chooses what the sheet area shows when there is nothing to display, and which recovery button
 * goes with it. ShowEmpty checks three cases in order: no type rows at all, no visible columns,
 * and no row passing the name search. Otherwise it hides the empty box and shows the ghost row.
 * Empty fills the box and stores the button action that EmptyAction_Click runs.
 */
using System.Windows;
using System.Windows.Controls;
using Brasanix.Core.Ui;
using Brasanix.Module.TypeValues.Engine;

namespace Brasanix.Module.TypeValues.Ui;

public partial class TypeValuesWindow
{
    private void ShowEmpty(int columns)
    {
        if (_rows.Count == 0)
        {
            Empty("table-2", "У семейства нет именованных типоразмеров", "Правятся значения типоразмеров, а их пока нет. Создайте первый — в семейство он уйдёт только по «Записать».", "Создать типоразмер", AddRow);
            return;
        }
        if (columns == 0)
        {
            Empty("filter", "Ни один столбец не подходит", "Снимите «Только различающиеся», переключите чип рода значения или очистите поиск по параметру.", "Очистить отбор", ClearFilters);
            return;
        }
        // Rows exist but the view filter hides all of them; the filter is RowVisible, which
        // depends only on the row search text.
        if (!_view.Cast<object>().Any())
        {
            Empty("search", "Типоразмер не найден", "Такого имени среди типоразмеров нет.", "Очистить поиск", () => RowSearch.Text = string.Empty);
            return;
        }
        EmptyBox.Visibility = Visibility.Collapsed;
        GhostRow.Visibility = Visibility.Visible;
    }

    private void Empty(string icon, string title, string hint, string action, Action go)
    {
        EmptyIcon.Data = BrasanixIcons.Of(icon);
        EmptyTitle.Text = title;
        EmptyHint.Text = hint;
        EmptyAction.Content = action;
        _emptyAction = go;
        EmptyBox.Visibility = Visibility.Visible;
        GhostRow.Visibility = Visibility.Collapsed;
    }

    private void EmptyAction_Click(object sender, RoutedEventArgs e) => _emptyAction?.Invoke();

    private void ClearFilters()
    {
        // The field and the chip button are set together, since setting IsChecked in code does not
        // raise Chip_Click.
        _chip = ValueChip.All;
        ChipAll.IsChecked = true;
        OnlyDiff.IsChecked = false;
        ColSearch.Text = string.Empty;
        BuildColumns();
    }
}
