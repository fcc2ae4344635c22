/*
 * Shows a modal list of findings, one checkable row per finding, and returns the ones the user
 * left checked. Pick copies the findings into a list, builds the window, sets its Revit owner,
 * logs, then waits on ShowDialog. Only Apply sets DialogResult to true, so any other way of
 * closing yields null. ToolItem wraps each Finding and raises PropertyChanged for Picked, so
 * changes made from code reach the rows. UpdateCount keeps the counter and the Apply button in
 * step with the checks, and Show selects a row's element in the active Revit document.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Brasanix.Core.Ui;

/// <summary>Один найденный объект — строка окна: что это и можно ли его показать.</summary>
public sealed class ToolItem : INotifyPropertyChanged
{
    /// <summary>
    /// Rows start checked, so by default Pick returns every finding.
    /// </summary>
    bool _picked = true;

    internal ToolItem(Finding finding) => Finding = finding;

    public Finding Finding { get; }

    /// <summary>
    /// A finding without a target shows a dash instead of an empty cell.
    /// </summary>
    public string Object { get => Finding.Target?.ToString() ?? "—"; }
    public string Message { get => Finding.Message; }
    public string Details { get => Finding.Details; }
    public bool HasDetails { get => !string.IsNullOrEmpty(Finding.Details); }

    /// <summary>Из панели семейства объекта в модели нет — кнопка «Показать» скрыта.</summary>
    public bool CanShow { get => Finding.Target?.CanShowInModel ?? false; }

    public bool Picked
    {
        get => _picked;
        // The change is raised on every set, so a binding on Picked also sees values written from
        // code, as in SetAll.
        set { _picked = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Picked))); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}

/// <summary>Окно обработки находок — общее для всех штучных инструментов.</summary>
public partial class ToolWindow : Window
{
    readonly UIApplication? _uiApp;
    readonly string _actionTitle;
    readonly ObservableCollection<ToolItem> _items = new();

    private ToolWindow(string title, string subtitle, string actionTitle, IEnumerable<Finding> findings, UIApplication? uiApp)
    {
        InitializeComponent();

        _uiApp = uiApp;
        _actionTitle = actionTitle;

        Title = "Brasanix · " + title;
        ToolLabel.Text = title;
        HeadText.Text = title;

        foreach (Finding finding in findings) _items.Add(new ToolItem(finding));
        ItemList.ItemsSource = _items;

        // With no findings the window becomes a plain notice: Apply is hidden and Cancel turns
        // into Закрыть. With subtitle "X" and 3 rows, SubText reads "X", a line break, then
        // "Найдено объектов: 3." and the hint.
        bool empty = _items.Count == 0;
        EmptyText.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        ApplyButton.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
        CancelButton.Content = empty ? "Закрыть" : "Отмена";
        SubText.Text = empty
            ? (string.IsNullOrEmpty(subtitle) ? "Ничего не нашлось." : subtitle)
            : (string.IsNullOrEmpty(subtitle) ? "" : subtitle + "\n")
              + $"Найдено объектов: {_items.Count}. Сними галочки с тех, что трогать не надо.";

        FootText.Text = _items.Any(i => i.CanShow)
            ? "«Показать» выделяет объект в модели — можно посмотреть, прежде чем решать."
            : "";

        BrasanixTheme.Register(Resources);
        UpdateCount();
    }

    /// <summary>Что выбрал мастер; null — мастер отменили.</summary>
    public static List<Finding>? Pick(string title, string subtitle, string actionTitle, IEnumerable<Finding> findings, UIApplication? uiApp)
    {
        // A null findings sequence becomes an empty list and opens the window in its empty state.
        // The list is built once, so the logged count matches the rows.
        var found = findings?.ToList() ?? new List<Finding>();

        var win = new ToolWindow(title, subtitle, actionTitle, found, uiApp);
        RevitWindow.SetOwner(win, uiApp);

        BrasanixLog.Write($"tool «{title}»: показываю окно, объектов {found.Count}");

        // ShowDialog returns true only after Apply_Click. Cancel and the window's own close button
        // both lead to null here.
        if (win.ShowDialog() != true) return null;

        return win._items.Where(i => i.Picked).Select(i => i.Finding).ToList();
    }

    void UpdateCount()
    {
        // With 5 rows and 2 checked, the text reads "выбрано 2 из 5" and the button reads "T (2)"
        // for action title T. At zero checked it shows just T and is disabled, so Apply cannot be
        // pressed with nothing chosen.
        int picked = _items.Count(i => i.Picked);
        PickedText.Text = $"выбрано {picked} из {_items.Count}";
        ApplyButton.Content = picked > 0 ? $"{_actionTitle} ({picked})" : _actionTitle;
        ApplyButton.IsEnabled = picked > 0;
    }

    void Item_Click(object sender, RoutedEventArgs e) => UpdateCount();

    void All_Click(object sender, RoutedEventArgs e) => SetAll(true);
    void None_Click(object sender, RoutedEventArgs e) => SetAll(false);

    void SetAll(bool picked)
    {
        foreach (ToolItem item in _items) item.Picked = picked;
        UpdateCount();
    }

    // выделить объект в модели — чтобы глянуть, прежде чем решать
    void Show_Click(object sender, RoutedEventArgs e)
    {
        // The row comes from the clicked element's Tag; a click from anything else is ignored.
        if ((sender as System.Windows.FrameworkElement)?.Tag is not ToolItem item) return;

        ElementRef? target = item.Finding.Target;
        UIDocument? uiDoc = _uiApp?.ActiveUIDocument;
        // Nothing happens without a showable target or an active Revit document, for example when
        // the window was opened with no UIApplication.
        if (target is null || !target.CanShowInModel || uiDoc is null) return;

        // Selecting or zooming failures are only logged, and the dialog stays open.
        try
        {
            var ids = new List<ElementId> { RevitHelpers.ToElementId(target.ElementId) };
            uiDoc.Selection.SetElementIds(ids);
            uiDoc.ShowElements(ids);
        }
        catch (System.Exception ex)
        {
            BrasanixLog.Write("ui: показать не вышло: " + ex.Message);
        }
    }

    void Apply_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }

    void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
