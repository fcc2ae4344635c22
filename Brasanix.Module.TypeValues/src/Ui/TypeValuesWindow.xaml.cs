/*
 * Window core: fields, construction, loading, the IBrasanixSheet members used by the block
 * clipboard helper, and the close prompt. The constructor binds the grid to a filtered view of
 * _rows, registers grid and timer handlers, and calls Load. Load reads a fresh snapshot and
 * rebuilds rows, chips and columns in that order, since columns need the snapshot's parameters and
 * VisibleColumns reads the rows. Each row carries the RowChanged callback, which refreshes the
 * footer unless _suppress is set around a bulk change.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Brasanix.Core.Ui;
using Brasanix.Module.TypeValues.Engine;
using UiTaskDialog = Autodesk.Revit.UI.TaskDialog;
using TaskDialogResult = Autodesk.Revit.UI.TaskDialogResult;
using TaskDialogCommonButtons = Autodesk.Revit.UI.TaskDialogCommonButtons;

namespace Brasanix.Module.TypeValues.Ui;

/// <summary>
/// «Brasanix · Значения типов» — таблица «типоразмер × параметр» открытого семейства.
/// Чтение — один <see cref="TypeValuesRead"/>, запись — одна транзакция через <see cref="TypeValuesWrite"/>.
/// </summary>
public partial class TypeValuesWindow : Window, IBrasanixSheet, IWriteProgress
{
    /// <summary>
    /// Upper bound on undo steps; Push drops the oldest step beyond it.
    /// </summary>
    private const int UndoDepth = 60;

    // Мост: правка формулы выбранного столбца, когда он ведётся по формуле.
    // Чужой модуль встречается только через <see cref="BrasanixBridge"/>, ссылки на его сборку нет.
    private const string FormulaBridge = "formula.open";

    /// <summary>
    /// Stacks of whole-table snapshots; the last element of each list is the top.
    /// </summary>
    private readonly List<Step> _undo = [];
    private readonly List<Step> _redo = [];

    /// <summary>
    /// Cells and operation captured when the batch dialog opens and read when it is confirmed.
    /// </summary>
    private List<ValueCell> _batchCells = [];
    private BatchOp _batchOp;
    private bool _cancelWrite;
    /// <summary>
    /// Built by Write_Click, then written by WriteGo_Click and counted by Reload.
    /// </summary>
    private List<WriteItem> _plan = [];

    private readonly Document _doc;
    private TypeValuesSnapshot _snap = new();
    /// <summary>
    /// The rows the grid shows through _view; Restore, Resort and the row operations change this
    /// collection in place.
    /// </summary>
    private readonly ObservableCollection<TypeRow> _rows = [];
    private readonly ICollectionView _view;
    private readonly List<ColumnHead> _heads = [];
    /// <summary>
    /// Hand-set column widths keyed ordinally by parameter name, kept across column rebuilds and
    /// reloads.
    /// </summary>
    private readonly Dictionary<string, double> _widths = new(StringComparer.Ordinal);

    private ValueChip _chip;

    /// <summary>
    /// Header of the sorted column, or null; Sort_Click compares it by reference and MakeColumn
    /// swaps in the new header on rebuild.
    /// </summary>
    private ColumnHead _sortBy;
    private bool _sortDown;
    /// <summary>
    /// While true, RowChanged and Sheet_CellChanged return at once.
    /// </summary>
    private bool _suppress;
    private bool _wrote;

    /// <summary>
    /// Snapshot and old text taken at begin-edit and consumed when the edit ends.
    /// </summary>
    private Step _editStep;
    private string _editWas;
    private readonly DispatcherTimer _noteTimer = new();
    private Action _emptyAction;

    public TypeValuesWindow(Document doc)
    {
        _doc = doc;
        InitializeComponent();
        BrasanixTheme.Register(Resources);

        // The grid binds to this view, and searches and row operations refresh the same instance.
        _view = CollectionViewSource.GetDefaultView(_rows);
        _view.Filter = RowVisible;
        Sheet.ItemsSource = _view;

        // Receives Click from any button inside the sheet; Head_Click itself filters for column
        // headers.
        Sheet.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(Head_Click));
        Sheet.SelectedCellsChanged += (_, _) => RefreshFooter();
        // A preview event, so Sheet_LeftDown sees the click before the grid changes selection or
        // starts editing.
        Sheet.PreviewMouseLeftButtonDown += Sheet_LeftDown;
        Sheet.PreparingCellForEdit += Sheet_PrepareEdit;

        // Tick clears the note and stops the timer, so each note disappears once.
        _noteTimer.Tick += (_, _) =>
        {
            _noteTimer.Stop();
            NoteLabel.Text = string.Empty;
        };

        Load();
        BrasanixTheme.Changed += Theme_Changed;
        // Unsubscribing on close keeps the static theme event from holding on to the window.
        Closed += (_, _) => BrasanixTheme.Changed -= Theme_Changed;
        Closing += Window_Closing;
    }

    /// <summary>Записал ли пользователь в семейство хоть одну правку.</summary>
    public bool Applied => _wrote;

    private void Theme_Changed(object sender, EventArgs e) => RefreshFooter();

    int IBrasanixSheet.ColumnOf(DataGridColumn column) => Index(column);
    string IBrasanixSheet.Read(object row, int column) => (row as TypeRow)?[column]?.Text ?? string.Empty;
    /// <summary>
    /// Put returns whether the cell accepted the text; a missing row or cell also counts as
    /// refused.
    /// </summary>
    bool IBrasanixSheet.Write(object row, int column, string text) => (row as TypeRow)?[column] is { } cell && cell.Put(text);

    /// <summary>Перечитать семейство и пересобрать строки, чипы и столбцы.</summary>
    private void Load()
    {
        _snap = TypeValuesRead.Read(_doc);
        Title = $"Brasanix · Значения типов · {_snap.FamilyName}";
        FamilyLabel.Text = _snap.FamilyName;
        FamilyLabel.ToolTip = _snap.Path.Length > 0 ? _snap.Path : _snap.FamilyName;
        CategoryLabel.Text = $"· {_snap.Category}";
        BuildRows();
        RefreshChips();
        BuildColumns();
        // BuildRows adds rows in snapshot order, so an active sort has to be reapplied.
        if (_sortBy is not null)
        {
            Resort();
        }
        RefreshFooter();
    }

    private void BuildRows()
    {
        _suppress = true;
        _rows.Clear();
        for (var i = 0; i < _snap.Types.Count; i++)
        {
            _rows.Add(MakeRow(_snap.Types[i], i));
        }
        _suppress = false;
    }

    private TypeRow MakeRow(TypeValuesRow source, int order)
    {
        // Order records the snapshot position; Resort uses it to restore the unsorted order, and
        // Sorted to break ties.
        var row = new TypeRow(_snap.Params.Count, RowChanged)
        {
            Order = order,
            SavedName = source.Name,
            IsCurrent = string.Equals(source.Name, _snap.CurrentType, StringComparison.Ordinal),
        };
        row.Name = source.Name;
        for (var i = 0; i < _snap.Params.Count; i++)
        {
            row.Cells[i] = new(row, _snap.Params[i], source.Value(_snap.Params[i].Name));
        }
        return row;
    }

    private void RowChanged()
    {
        if (_suppress)
        {
            return;
        }
        RefreshFooter();
    }

    /// <summary>Индекс параметра столбца; столбец имени и чужие столбцы дают −1.</summary>
    internal int Index(DataGridColumn column) => (column?.Header as ColumnHead)?.Index ?? -1;

    /// <summary>
    /// Окно закрыли не записав правок — спросить, а не уносить.
    /// </summary>
    private void Window_Closing(object sender, CancelEventArgs e)
    {
        // With no changed types the window closes without asking.
        if (DirtyTypes == 0)
        {
            return;
        }

        var ask = new UiTaskDialog("Brasanix · Значения типов")
        {
            MainInstruction = "Правки не записаны",
            MainContent = "Закрыть без записи?",
            CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No,
            DefaultButton = TaskDialogResult.No,
        };
        // Any answer other than Yes, including closing the dialog, keeps the window open; No is
        // the default button.
        if (ask.Show() != TaskDialogResult.Yes)
        {
            e.Cancel = true;
        }
    }

    /// <summary>Снимок для отмены: сами строки, их имена, пометки и значения ячеек.</summary>
    private sealed class Step
    {
        /// <summary>
        /// Parallel lists indexed by row position: Names[i], New[i], Deleted[i] and Values[i]
        /// belong to Rows[i].
        /// </summary>
        public List<TypeRow> Rows;
        public List<string> Names;
        public List<bool> New;
        public List<bool> Deleted;
        public List<string[]> Values;
    }

    private enum BatchOp
    {
        Set,
        Add,
        Multiply,
        Round,
    }
}
