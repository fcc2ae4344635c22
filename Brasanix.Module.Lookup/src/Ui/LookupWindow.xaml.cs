/*
 * Edits the lookup tables of one Revit family in a single window. Reload reads a snapshot of the
 * tables and the formulas that use them from the document. Select makes one draft current and
 * rebuilds the grid for it. Every edit calls Push to record an undo snapshot, changes the draft
 * LookupTable, then calls RefreshAll, which revalidates all drafts and repaints lists, headers,
 * panes and status. Nothing reaches the family until WriteToFamily hands the dirty drafts to
 * LookupIo.Apply and reloads. The shared _suppress flag makes change handlers ignore control and
 * collection updates that the code makes itself.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Brasanix.Core;
using Brasanix.Core.Ui;
using Brasanix.Module.Lookup.Engine;
using Document = Autodesk.Revit.DB.Document;

namespace Brasanix.Module.Lookup.Ui;

/// <summary>
/// Редактор таблиц выбора. Столбцов в семействе часто сотни — простыня в три
/// экрана. Здесь одна таблица на экране, слева список, справа инструмент.
/// </summary>
public partial class LookupWindow : Window, IBrasanixSheet
{
    /// <summary>
    /// Undo snapshots kept at most; Push drops the oldest ones above this count.
    /// </summary>
    const int UndoDepth = 60;
    /// <summary>
    /// Per table, the apply dialog lists at most this many diff lines and then shows how many more
    /// there are.
    /// </summary>
    const int ApplyLinesShown = 20;

    /// <summary>
    /// Indexed by ImpSep.SelectedIndex, so the order must match the separator combo. The '\0' at
    /// index 0 means "detect from the first line" in ParseImport.
    /// </summary>
    static readonly char[] Separators = { '\0', '\t', ';', ',' };

    readonly Document _doc;
    /// <summary>
    /// Each snapshot holds a reference to its table, so undo and redo can switch back to a table
    /// other than the current one.
    /// </summary>
    readonly Stack<Snapshot> _undo = new();
    readonly Stack<Snapshot> _redo = new();
    /// <summary>
    /// Default view over _rows. The search filter and any on-screen sort live here, so the order of
    /// _rows and of the table rows stays as it is.
    /// </summary>
    readonly ICollectionView _rowView;

    /// <summary>
    /// Null until the first Reload; Theme_Changed uses this to skip repainting before any data
    /// exists.
    /// </summary>
    LookupSnapshot? _snap;
    /// <summary>
    /// Table shown in the grid; null when the family has no tables.
    /// </summary>
    LookupTable? _current;
    /// <summary>
    /// Set while code fills controls or rebuilds collections, so handlers such as CellChanged,
    /// TableList_Changed and ColName_Changed return early. Every place that sets it clears it again
    /// afterwards.
    /// </summary>
    bool _suppress;
    /// <summary>
    /// Becomes true once a write has added, changed or removed something; read by callers through
    /// Applied.
    /// </summary>
    bool _applied;
    bool _wide;
    /// <summary>
    /// Column the view is sorted by; -1 means no on-screen sort.
    /// </summary>
    int _sortColumn = -1;
    bool _sortUp = true;
    readonly string? _openOn;

    /// <summary>
    /// After Reload this is the same list object as _snap.Tables, so New and Delete edit the
    /// snapshot's list directly.
    /// </summary>
    List<LookupTable> _drafts = new();
    List<UsageRef> _usage = new();
    /// <summary>
    /// Rows of the left-hand list, kept in name order by BuildTableList.
    /// </summary>
    readonly ObservableCollection<TableRow> _tables = new();
    /// <summary>
    /// One GridRow per table row, in table order; sorting changes only _rowView, so indexes here
    /// match _current.Rows.
    /// </summary>
    readonly ObservableCollection<GridRow> _rows = new();
    /// <summary>
    /// Keyed by table reference and rebuilt completely on each Validate.
    /// </summary>
    readonly Dictionary<LookupTable, List<Problem>> _problems = new();

    /// <summary>
    /// Column shown in the right pane. Index 0 is the row-name column, so Select starts at 1 when a
    /// value column exists.
    /// </summary>
    int _col = 1;
    /// <summary>
    /// The pending unit change is held here between AskUnit and ApplyUnit or UnitCancel.
    /// </summary>
    string? _unitTo;
    double _unitFactor = 1;
    /// <summary>
    /// One-off status text that replaces the edit list in RefreshStatus until a cell edit clears
    /// it.
    /// </summary>
    string _note = "";

    public LookupWindow(Document doc, string? select = null)
    {
        _doc = doc;
        _openOn = select;

        InitializeComponent();
        BrasanixTheme.Register(Resources);

        // The view must exist before Reload runs, because Reload leads through Select and
        // BuildGrid to DropSort, which clears its sort.
        _rowView = CollectionViewSource.GetDefaultView(_rows);
        _rowView.Filter = RowVisible;

        TableList.ItemsSource = _tables;
        Sheet.ItemsSource = _rowView;

        // Selects the requested table by name, or the first table when the name is null or not
        // found.
        Reload(_openOn);

        BrasanixTheme.Changed += Theme_Changed;
        // BrasanixTheme is static, so the handler is removed on close; otherwise the theme would
        // keep the closed window alive.
        Closed += (_, _) => BrasanixTheme.Changed -= Theme_Changed;
    }

    /// <summary>
    /// Brushes are looked up from the theme at paint time, so a full refresh repaints everything in
    /// the new theme.
    /// </summary>
    void Theme_Changed(object? sender, EventArgs e)
    {
        if (_snap == null) return;
        RefreshAll();
    }

    // ------------------------------------------------------------ данные

    void Reload(string? select)
    {
        // Re-reading replaces every draft object. This is how Revert discards edits and how the
        // window picks up the family state after Apply.
        _snap = LookupIo.Read(_doc);
        _usage = LookupUsage.Read(_doc);
        _drafts = _snap.Tables;
        _note = _snap.Note ?? "";

        Title = "Brasanix · Таблицы выбора · " + _snap.FamilyName;
        FamilyLabel.Text = _snap.FamilyName;
        FamilyLabel.ToolTip = _snap.FamilyName;

        // An explicit name wins over the current table's name. After a reload the table objects
        // are new, so the selection is carried over by name (ordinal match), falling back to the
        // first table or to null.
        var wanted = select ?? _current?.Name;

        BuildTableList();

        var table = _drafts.FirstOrDefault(t => string.Equals(t.Name, wanted, StringComparison.Ordinal))
                    ?? _drafts.FirstOrDefault();
        Select(table);
    }

    /// <summary>
    /// Selecting items in the rebuilt list must not fire TableList_Changed, so this runs under
    /// _suppress. Select restores the list's selection afterwards.
    /// </summary>
    void BuildTableList()
    {
        _suppress = true;
        _tables.Clear();
        foreach (var t in _drafts.OrderBy(t => t.Name, StringComparer.CurrentCulture))
            _tables.Add(new TableRow { Table = t, Name = t.Name });
        _suppress = false;
    }

    /// <summary>
    /// Rebuilds the grid before setting the list selection and refreshing. The right pane starts on
    /// the first value column when there is one, else on the row-name column.
    /// </summary>
    void Select(LookupTable? table)
    {
        _current = table;
        _col = table != null && table.Columns.Count > 1 ? 1 : 0;
        BuildGrid();

        _suppress = true;
        TableList.SelectedItem = _tables.FirstOrDefault(r => r.Table == table);
        _suppress = false;

        RefreshAll();
    }

    // ------------------------------------------------------------ отмена

    void Push()
    {
        if (_current == null) return;

        _undo.Push(Snap(_current));
        _redo.Clear();
        if (_undo.Count > UndoDepth)
        {
            // Сверху лежат свежие снимки — уходят самые старые, со дна.
            var keep = _undo.Take(UndoDepth).Reverse().ToList();
            _undo.Clear();
            foreach (var s in keep) _undo.Push(s);
        }
        RefreshUndo();
    }

    /// <summary>
    /// Copies each header through Copy and each row into a new list, so later edits to the table do
    /// not change the snapshot. KeyColumns is an int and is stored by value.
    /// </summary>
    static Snapshot Snap(LookupTable table) => new()
    {
        Table = table,
        Columns = table.Columns.Select(c => c.Copy()).ToList(),
        Rows = table.Rows.Select(r => new List<string>(r)).ToList(),
        Keys = table.KeyColumns
    };

    /// <summary>
    /// Gives the table fresh copies rather than the snapshot's own lists.
    /// </summary>
    static void Restore(Snapshot snapshot)
    {
        snapshot.Table.Columns = snapshot.Columns.Select(c => c.Copy()).ToList();
        snapshot.Table.Rows = snapshot.Rows.Select(r => new List<string>(r)).ToList();
        snapshot.Table.KeyColumns = snapshot.Keys;
    }

    /// <summary>
    /// Saves the table's present state to redo before restoring, so Redo can return to it. Select
    /// then shows the restored table, which may differ from the one on screen.
    /// </summary>
    void Undo_Click(object sender, RoutedEventArgs e)
    {
        if (_undo.Count == 0) return;

        var snapshot = _undo.Pop();
        _redo.Push(Snap(snapshot.Table));
        Restore(snapshot);
        Select(snapshot.Table);
    }

    /// <summary>
    /// Mirror of Undo: the present state goes back onto the undo stack before the redo snapshot is
    /// restored.
    /// </summary>
    void Redo_Click(object sender, RoutedEventArgs e)
    {
        if (_redo.Count == 0) return;

        var snapshot = _redo.Pop();
        _undo.Push(Snap(snapshot.Table));
        Restore(snapshot);
        Select(snapshot.Table);
    }

    void RefreshUndo()
    {
        BtnUndo.IsEnabled = _undo.Count > 0;
        BtnRedo.IsEnabled = _redo.Count > 0;
    }

    // ------------------------------------------------------------ сетка

    void BuildGrid()
    {
        _suppress = true;
        Sheet.Columns.Clear();
        _rows.Clear();

        if (_current != null)
        {
            // Normalize is called on the table before its column count is used to build columns.
            _current.Normalize();

            for (var i = 0; i < _current.Columns.Count; i++)
                Sheet.Columns.Add(MakeColumn(i));

            FillRows();
        }

        _suppress = false;
        FreezeColumns();
        DropSort();
        Sheet.IsEnabled = _current != null && !_current.Deleted;
        EmptyBox.Visibility = _current == null ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Закрепляет имя строки плюс столбцы ключа, которыми size_lookup ищет строку.
    /// Без этого на широкой таблице ключ уезжает за рамку, а с ним и понимание,
    /// по чему вообще будет подбираться значение.
    /// </summary>
    void FreezeColumns()
    {
        var keys = _current == null ? 0 : Math.Max(0, Math.Min(_current.KeyColumns, Sheet.Columns.Count - 1));
        Sheet.FrozenColumnCount = Math.Min(Sheet.Columns.Count, keys + 1);
    }

    /// <summary>
    /// Each GridRow keeps the table's row list as its Row together with the column count and the
    /// CellChanged callback. CurrentRow, SelectedRows and SortKeep find table rows by that list
    /// reference. Number is the 1-based row number shown to the user.
    /// </summary>
    void FillRows()
    {
        _rows.Clear();
        if (_current == null) return;

        _current.Normalize();
        for (var i = 0; i < _current.Rows.Count; i++)
            _rows.Add(new GridRow(_current.Rows[i], _current.Columns.Count, CellChanged) { Number = i + 1 });
    }

    /// <summary>
    /// Text, background and tooltip all bind through the indexer path "[index]" on GridRow.
    /// PaintCells therefore only sets cell view-model properties and never touches the DataGrid
    /// cells. The row-name column is fixed at 170; value columns share the remaining width.
    /// </summary>
    DataGridTextColumn MakeColumn(int index)
    {
        var head = new ColumnHeadVm { Index = index };
        var column = new DataGridTextColumn { Header = head };

        column.Binding = new Binding($"[{index}].Text") { Mode = BindingMode.TwoWay };
        column.ElementStyle = (Style)FindResource("GridText");
        column.EditingElementStyle = (Style)FindResource("GridEdit");
        column.Width = index == 0
            ? new DataGridLength(170)
            : new DataGridLength(1, DataGridLengthUnitType.Star);
        column.MinWidth = 92;

        var cellStyle = new Style(typeof(DataGridCell), (Style)FindResource("GridCell"));
        cellStyle.Setters.Add(new Setter(DataGridCell.BackgroundProperty, new Binding($"[{index}].Bg")));
        cellStyle.Setters.Add(new Setter(ToolTipProperty, new Binding($"[{index}].Tip")));
        column.CellStyle = cellStyle;

        UpdateHead(head);
        return column;
    }

    /// <summary>
    /// Key columns are 1..KeyColumns. A header is painted red only for column-level problems,
    /// meaning Row &lt; 0 with error severity on this column. Problems on cells in the column do
    /// not affect it.
    /// </summary>
    void UpdateHead(ColumnHeadVm vm)
    {
        if (_current == null || vm.Index >= _current.Columns.Count) return;
        var h = _current.Columns[vm.Index];

        vm.Active = vm.Index == _col;
        vm.IsKey = vm.Index > 0 && vm.Index <= _current.KeyColumns;

        if (vm.Index == 0)
        {
            vm.Title = string.IsNullOrWhiteSpace(h.Name) ? "Имя строки" : h.Name;
            vm.Meta = "имя строки · в поиске не участвует";
            vm.MetaBrush = Brush("Text3");
            return;
        }

        vm.Title = string.IsNullOrWhiteSpace(h.Name) ? "столбец " + (vm.Index + 1) : h.Name;

        var error = Problems(_current).Any(p => p.Col == vm.Index && p.Row < 0 && p.Sev == Severity.Error);
        vm.Meta = vm.IsKey ? "ключ · " + h.TypeLabel.ToLowerInvariant() : h.TypeLabel;
        vm.MetaBrush = Brush(error ? "SevError" : "Text3");
    }

    void RefreshHeads()
    {
        foreach (DataGridColumn c in Sheet.Columns)
            if (c.Header is ColumnHeadVm vm) UpdateHead(vm);
    }

    // ------------------------------------------------------------ проверка и краска

    bool RowVisible(object item)
    {
        if (item is not GridRow row) return false;

        var query = (Search.Text ?? "").Trim();
        if (query.Length == 0) return true;

        return row.Cells.Any(c => (c.Text ?? "").IndexOf(query, StringComparison.CurrentCultureIgnoreCase) >= 0);
    }

    /// <summary>
    /// Called by GridRow when a cell's text changes. It is ignored while rows are being rebuilt. It
    /// clears _note so the status line shows the list of edited tables again.
    /// </summary>
    void CellChanged(CellVm cell)
    {
        if (_suppress) return;
        _note = "";
        RefreshAll();
    }

    /// <summary>
    /// Validate runs first because every step after it reads _problems.
    /// </summary>
    void RefreshAll()
    {
        Validate();
        PaintCells();
        RefreshHeads();
        RefreshTableRows();
        RefreshColumnPane();
        RefreshProblems();
        RefreshLinks();
        RefreshStatus();
    }

    /// <summary>
    /// Every draft is checked, deleted ones included, each against the names of the tables that are
    /// not deleted.
    /// </summary>
    void Validate()
    {
        _problems.Clear();

        var names = _drafts.Where(t => !t.Deleted).Select(t => t.Name).ToList();
        foreach (var t in _drafts)
            _problems[t] = LookupValidation.Check(t, names);
    }

    /// <summary>
    /// Returns a new empty list for a null or unchecked table, so callers never have to test for
    /// null.
    /// </summary>
    List<Problem> Problems(LookupTable? table)
        => table != null && _problems.TryGetValue(table, out var list) ? list : new List<Problem>();

    /// <summary>
    /// Ячейка с ошибкой подсвечивается всегда, не только там, где на неё
    /// навели — иначе без наведения видно только число в «Проблемах».
    /// </summary>
    void PaintCells()
    {
        foreach (var row in _rows)
        foreach (var cell in row.Cells)
        {
            cell.Bg = System.Windows.Media.Brushes.Transparent;
            cell.Tip = null;
        }

        if (_current == null) return;

        foreach (var p in Problems(_current))
        {
            if (p.Row < 0 || p.Col < 0 || p.Row >= _rows.Count) continue;
            var cell = _rows[p.Row][p.Col];
            if (cell == null) continue;

            cell.Bg = Brush(p.Sev == Severity.Error ? "ErrTint" : "WarnTint");
            cell.Tip = p.Text;
        }
    }

    /// <summary>
    /// Mark priority runs error "!" over new "+" over edited "●"; a table marked for deletion shows
    /// "×" regardless of the rest.
    /// </summary>
    void RefreshTableRows()
    {
        foreach (var row in _tables)
        {
            var t = row.Table;
            var errors = Problems(t).Count(p => p.Sev == Severity.Error);

            row.Name = t.Name;

            if (t.Deleted)
            {
                row.Mark = "×"; row.MarkBrush = Brush("SevError");
                row.Meta = "будет удалена";
            }
            else
            {
                row.Mark = errors > 0 ? "!" : t.IsNew ? "+" : t.IsDirty ? "●" : "";
                row.MarkBrush = Brush(errors > 0 ? "SevError" : t.IsNew ? "SevOk" : "SevWarn");
                // Example: 3 rows and 12 value columns read "3 строки · 12 столбцов".
                row.Meta = Plural(t.Rows.Count, "строка", "строки", "строк")
                           + " · " + Plural(t.ValueColumns, "столбец", "столбца", "столбцов")
                           + (t.IsNew ? " · новая" : t.Renamed ? " · переименована" : "");
            }

            row.Tip = t.Name + (string.IsNullOrEmpty(t.Source) ? "" : "\n" + t.Source)
                      + (errors > 0 ? "\nошибок: " + errors : "");
        }
    }

    /// <summary>
    /// Hidden when no table is selected; otherwise shows either the error count or the all-clear
    /// state.
    /// </summary>
    void ShowErrorBadge(int errors)
    {
        var bad = errors > 0;
        ErrorBadge.Background = Brush(bad ? "ErrTint" : "OkTint");
        ErrorBadge.BorderBrush = Brush(bad ? "ErrLine" : "OkLine");
        ErrorBadgeIcon.Stroke = Brush(bad ? "SevError" : "SevOk");
        ErrorBadgeIcon.Data = BrasanixIcons.Of(bad ? "octagon-alert" : "circle-check");
        ErrorBadgeText.Foreground = Brush(bad ? "SevError" : "SevOk");
        ErrorBadgeText.Text = bad ? "Ошибка " + errors : "Ошибок нет";
        ErrorBadge.Visibility = _current == null ? Visibility.Collapsed : Visibility.Visible;
    }

    // ------------------------------------------------------------ правая панель

    void RefreshColumnPane()
    {
        var has = _current != null && _col >= 0 && _col < _current.Columns.Count;
        var isName = has && _col == 0;

        ColForm.Visibility = isName ? Visibility.Collapsed : Visibility.Visible;
        NameNote.Visibility = isName ? Visibility.Visible : Visibility.Collapsed;
        ColRaw.IsEnabled = has;
        BtnColDelete.IsEnabled = has && _col > 0;
        BtnColDelTool.IsEnabled = has && _col > 0;
        BtnColLeft.IsEnabled = has && _col > 1;
        BtnColRight.IsEnabled = has && _col > 0 && _col < (_current?.Columns.Count ?? 0) - 1;

        if (!has)
        {
            ColTitle.Text = "Столбец не выбран";
            ColWhere.Text = _current == null ? "Нет таблицы" : "Кликните ячейку в таблице";
            _suppress = true;
            ColName.Text = ""; ColRaw.Text = "";
            ColSpec.ItemsSource = null; ColUnit.ItemsSource = null;
            _suppress = false;
            ColUnit.IsEnabled = false;
            return;
        }

        var h = _current!.Columns[_col];
        ColTitle.Text = string.IsNullOrWhiteSpace(h.Name) ? (_col == 0 ? "Имя строки" : "Столбец " + (_col + 1)) : h.Name;
        ColWhere.Text = "столбец " + (_col + 1) + " из " + _current.Columns.Count;

        _suppress = true;
        FillKeyBox();
        // Fields under keyboard focus are left alone, so a refresh caused by typing there does not
        // reset the text or caret.
        if (!ColName.IsKeyboardFocusWithin) ColName.Text = h.Name ?? "";
        if (!ColRaw.IsKeyboardFocusWithin) ColRaw.Text = h.Raw;
        FillSpec(h);
        FillUnit(h);
        _suppress = false;
    }

    /// <summary>
    /// Key columns always form the run 1..KeyColumns. The box is enabled only at the edge of that
    /// run: on the last key to shrink it, or on the next column to grow it. Example: KeyColumns 2
    /// allows unchecking column 2 (becoming 1) or checking column 3 (becoming 3).
    /// </summary>
    void FillKeyBox()
    {
        if (_current == null) return;

        var next = _col == _current.KeyColumns + 1;
        var last = _col == _current.KeyColumns;

        ColKey.IsChecked = _col > 0 && _col <= _current.KeyColumns;
        ColKey.IsEnabled = _col > 0 && (next || last);
        ColKeyHint.Text = ColKey.IsEnabled
            ? "По ключам size_lookup ищет строку. Ключи идут подряд сразу за именем строки."
            : "Ключом может стать только столбец сразу за другим ключом";
    }

    void ColKey_Click(object sender, RoutedEventArgs e)
    {
        if (_current == null || _suppress || _col <= 0) return;

        Push();
        // Checking makes this column the last key; unchecking ends the run just before it.
        _current.KeyColumns = ColKey.IsChecked == true ? _col : _col - 1;
        FreezeColumns();
        RefreshAll();
    }

    /// <summary>
    /// The first item, an empty token, is the fallback selection when the header's spec matches
    /// nothing listed.
    /// </summary>
    void FillSpec(ColumnHeader head)
    {
        var items = new List<TokenItem> { new() { Token = "", Label = "без типа" } };
        foreach (var s in LookupSpecs.All)
            items.Add(new TokenItem { Token = s.Token, Label = s.Label + " · " + s.Token });

        // Спецификация, заведённая в семействе вручную и не входящая в наш список,
        // не должна исчезнуть только оттого, что в списке её нет.
        if (head.Typed && LookupSpecs.Find(head.Spec) == null)
            items.Add(new TokenItem { Token = head.Spec, Label = head.Spec + " · как в файле" });

        ColSpec.ItemsSource = items;
        ColSpec.SelectedItem = items.FirstOrDefault(i => Same(i.Token, head.Spec)) ?? items[0];
    }

    /// <summary>
    /// The unit choices come from the selected spec; an unknown or empty spec offers only "no
    /// unit". A unit found in the file but absent from the list is appended so it stays selectable.
    /// </summary>
    void FillUnit(ColumnHeader head)
    {
        var items = new List<TokenItem>();
        var spec = LookupSpecs.Find(head.Spec);

        if (spec != null)
            foreach (var u in spec.Units)
                items.Add(new TokenItem { Token = u, Label = string.IsNullOrEmpty(u) ? "нет единицы" : LookupSpecs.UnitLabel(u) + " · " + u });
        else
            items.Add(new TokenItem { Token = "", Label = "нет единицы" });

        if (!string.IsNullOrEmpty(head.Unit) && !items.Any(i => Same(i.Token, head.Unit)))
            items.Add(new TokenItem { Token = head.Unit, Label = head.Unit + " · как в файле" });

        ColUnit.ItemsSource = items;
        ColUnit.SelectedItem = items.FirstOrDefault(i => Same(i.Token, head.Unit)) ?? items[0];
        // Disabled on the row-name column or when there is only one choice.
        ColUnit.IsEnabled = _col > 0 && items.Count > 1;
    }

    void RefreshProblems()
    {
        var list = Problems(_current);

        // Sorted by severity value, highest first.
        ProblemList.ItemsSource = list.OrderByDescending(p => (int)p.Sev)
            .Select(p => new ProblemRow
            {
                Problem = p,
                Sign = p.Sev == Severity.Error ? "!" : p.Sev == Severity.Warning ? "▲" : "i",
                SignBrush = Brush(p.Sev == Severity.Error ? "SevError" : p.Sev == Severity.Warning ? "SevWarn" : "SevInfo"),
                Text = p.Text,
                Where = p.Where,
                IsError = p.Sev == Severity.Error
            })
            .ToList();

        ProblemsEmpty.Visibility = list.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        TabProblems.Content = list.Count > 0 ? "Проблемы · " + list.Count : "Проблемы";

        // The bar counts cells that Fix would change, including cells changed only by trimming.
        var fixable = Fixable();
        FixBar.Visibility = fixable > 0 ? Visibility.Visible : Visibility.Collapsed;
        FixAllLabel.Text = "Исправить (" + fixable + ")";
    }

    /// <summary>
    /// Stays inside both the row's length and the column count, so short or long rows don't index
    /// out of range.
    /// </summary>
    int Fixable()
    {
        if (_current == null) return 0;

        var count = 0;
        for (var r = 0; r < _current.Rows.Count; r++)
            for (var c = 0; c < _current.Rows[r].Count && c < _current.Columns.Count; c++)
                if (Fix(_current.Columns[c], _current.Rows[r][c]) != _current.Rows[r][c])
                    count++;
        return count;
    }

    /// <summary>
    /// Trims every value. For numeric columns it also turns commas into dots, but only when the
    /// result parses as an invariant double. Example: "12,5 " becomes "12.5", while "1,2,3" does
    /// not parse and comes back trimmed as "1,2,3".
    /// </summary>
    static string Fix(ColumnHeader head, string value)
    {
        var v = (value ?? string.Empty).Trim();
        if (v.Length == 0 || !head.Numeric) return v;

        var dotted = v.Replace(',', '.');
        return double.TryParse(dotted, NumberStyles.Float, CultureInfo.InvariantCulture, out _) ? dotted : v;
    }

    /// <summary>
    /// One Push covers the whole batch, so a single undo reverts it. Values are written straight
    /// into the table, so Select rebuilds the grid to show them.
    /// </summary>
    void FixAll_Click(object sender, RoutedEventArgs e)
    {
        if (_current == null) return;

        Push();
        for (var r = 0; r < _current.Rows.Count; r++)
            for (var c = 0; c < _current.Rows[r].Count && c < _current.Columns.Count; c++)
                _current.Rows[r][c] = Fix(_current.Columns[c], _current.Rows[r][c]);

        Select(_current);
    }

    void RefreshLinks()
    {
        // Case-insensitive set of tables that are not deleted, used to tell whether a referenced
        // table exists.
        var names = new HashSet<string>(_drafts.Where(t => !t.Deleted).Select(t => t.Name), StringComparer.CurrentCultureIgnoreCase);
        var mine = _current?.Name ?? "";

        // Usages of the current table sort first, since OrderByDescending puts true before false.
        var rows = _usage
            .OrderByDescending(u => Same(u.Table, mine))
            .Select(u => new UsageRow
            {
                Param = u.Param,
                Formula = u.Formula,
                Meta = (string.IsNullOrEmpty(u.Table) ? "таблица не определена" : "таблица «" + u.Table + "»")
                       + " · " + u.Via,
                State = string.IsNullOrEmpty(u.Table) ? "не прочиталась"
                        : Same(u.Table, mine) ? "эта таблица"
                        : names.Contains(u.Table) ? "есть в семействе" : "таблицы нет",
                StateBrush = string.IsNullOrEmpty(u.Table) ? Brush("SevWarn")
                        : Same(u.Table, mine) ? Brush("Accent")
                        : names.Contains(u.Table) ? Brush("SevOk") : Brush("SevError")
            })
            .ToList();

        UsageList.ItemsSource = rows;
        UsageEmptyBox.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        UsageEmpty.Text = "Ни одна формула семейства не обращается к таблицам выбора. "
                          + "Значит, переименование и удаление ничего не сломают — по крайней мере, в формулах.";

        // Counted by the state text, so this literal must match the one assigned above.
        var missing = rows.Count(r => r.State == "таблицы нет");
        TabLinks.Content = missing > 0 ? "Связи · " + missing : "Связи";
    }

    /// <summary>
    /// The status line shows at most six names of edited tables, unless a one-off note is pending.
    /// </summary>
    void RefreshStatus()
    {
        var dirty = Dirty();
        var total = _drafts.Count(t => !t.Deleted);

        CountLabel.Text = total.ToString(CultureInfo.CurrentCulture);
        StatusMid.Text = !string.IsNullOrEmpty(_note)
            ? _note
            : dirty.Count > 0 ? "правки: " + string.Join(", ", dirty.Take(6).Select(t => t.Name)) : "правок нет";

        BtnApply.Content = "Применить в семейство (" + dirty.Count + ")";
        BtnApply.IsEnabled = dirty.Count > 0;
        BtnRevert.IsEnabled = dirty.Count > 0;

        BtnExport.IsEnabled = _current != null;
        BtnRename.IsEnabled = _current != null && !_current.Deleted;
        BtnDelete.IsEnabled = _current != null;
        DeleteLabel.Text = _current != null && _current.Deleted ? "Вернуть" : "Удалить";

        TableMeta.Text = _current == null
            ? ""
            : (_current.Deleted ? "помечена на удаление · " : "")
              + (string.IsNullOrEmpty(_current.Source) ? "" : _current.Source + " · ")
              + "ключей " + _current.KeyColumns + " · строк " + _current.Rows.Count;

        TableTitle.Text = _current == null ? "Таблица не выбрана" : _current.Name;

        var errors = Problems(_current).Count(p => p.Sev == Severity.Error);
        ShowErrorBadge(errors);

        // The error total covers every draft, including tables marked for deletion, because
        // Validate checks them all.
        StatusLeft.Text = "Таблиц " + total
                          + " · Строк " + _drafts.Where(t => !t.Deleted).Sum(t => t.Rows.Count)
                          + " · Ошибок " + _problems.Values.Sum(l => l.Count(p => p.Sev == Severity.Error));

        RefreshCellLabel();
        RefreshUndo();
    }

    /// <summary>
    /// Describes the grid's current cell by its 1-based row number and column title.
    /// </summary>
    void RefreshCellLabel()
    {
        var row = Sheet.CurrentCell.Item as GridRow;
        var head = Sheet.CurrentCell.Column?.Header as ColumnHeadVm;

        if (_current == null || row == null || head == null)
        {
            CellLabel.Text = "";
            return;
        }

        var value = row[head.Index]?.Text ?? "";
        CellLabel.Text = "Ячейка " + row.Number + " · «" + head.Title + "» — " + (value.Trim().Length > 0 ? value.Trim() : "пусто");
    }

    /// <summary>
    /// IsDirty decides what Apply writes, what Revert discards and whether closing asks first.
    /// </summary>
    List<LookupTable> Dirty() => _drafts.Where(t => t.IsDirty).ToList();

    // ------------------------------------------------------------ список таблиц

    void TableList_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_suppress) return;
        if (TableList.SelectedItem is not TableRow row || row.Table == _current) return;

        Search.Text = "";
        Select(row.Table);
    }

    void New_Click(object sender, RoutedEventArgs e)
    {
        // Unique runs twice: once to suggest a free default name and once on the trimmed answer,
        // so a taken name gets a " (2)"-style suffix.
        var name = Ask.Text(this, "Новая таблица", "Как назвать таблицу? Это же имя увидит формула в size_lookup.", Unique("Таблица"));
        if (string.IsNullOrWhiteSpace(name)) return;

        var t = LookupTable.NewEmpty(Unique(name.Trim()));
        _drafts.Add(t);

        BuildTableList();
        Select(t);
    }

    /// <summary>
    /// Opens the import panel with empty text.
    /// </summary>
    void Import_Click(object sender, RoutedEventArgs e) => ImportText(string.Empty);

    /// <summary>
    /// Writes the table's ToCsv text as UTF-8 with a byte-order mark. A write failure is shown in a
    /// message box and the draft is left untouched.
    /// </summary>
    void Export_Click(object sender, RoutedEventArgs e)
    {
        if (_current == null) return;

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Сохранить таблицу выбора",
            FileName = BrasanixPaths.SafeFileName(_current.Name) + ".csv",
            Filter = "Таблица выбора (*.csv)|*.csv|Все файлы (*.*)|*.*",
            InitialDirectory = LookupIo.ExchangeDir
        };
        if (dialog.ShowDialog(this) != true) return;

        try
        {
            File.WriteAllText(dialog.FileName, _current.ToCsv(), new UTF8Encoding(true));
            _note = "выгружено: " + dialog.FileName;
            RefreshStatus();
        }
        catch (Exception ex) { Say("Файл не записался", ex.Message, MessageBoxImage.Error); }
    }

    /// <summary>
    /// Blank input or the same name does nothing. The list is rebuilt so the renamed table moves to
    /// its sorted place.
    /// </summary>
    void Rename_Click(object sender, RoutedEventArgs e)
    {
        if (_current == null) return;

        var name = Ask.Text(this, "Имя таблицы", "Имя таблицы — это имя файла, которым она уедет в Revit, и то самое имя, по которому её зовёт size_lookup.", _current.Name);
        if (string.IsNullOrWhiteSpace(name) || name == _current.Name) return;

        _current.Name = name;
        BuildTableList();
        Select(_current);
    }

    /// <summary>
    /// Tables that already exist are only marked for deletion; a second click removes the mark.
    /// BuildGrid then enables or disables the sheet to match.
    /// </summary>
    void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (_current == null) return;

        // Таблица, которой ещё нет в семействе, удаляется по-настоящему —
        // помечать на удаление то, чего нет, бессмысленно.
        if (_current.IsNew && !_current.Deleted)
        {
            _drafts.Remove(_current);
            BuildTableList();
            Select(_drafts.FirstOrDefault());
            return;
        }

        _current.Deleted = !_current.Deleted;
        BuildGrid();
        RefreshAll();
    }

    // ------------------------------------------------------------ строки и столбцы

    void RowAdd_Click(object sender, RoutedEventArgs e)
    {
        if (_current == null || _current.Deleted) return;
        if (!string.IsNullOrEmpty(Search.Text)) Search.Text = "";

        Push();
        var at = _current.InsertRow(CurrentRow() + 1);

        FillRows();
        RefreshAll();
        SelectCell(at, Math.Max(0, _col));
    }

    void RowDel_Click(object sender, RoutedEventArgs e)
    {
        if (_current == null || _current.Deleted) return;

        // Distinct table indexes of the selected cells, or the current row when nothing is
        // selected.
        var rows = SelectedRows();
        if (rows.Count == 0) return;

        if (rows.Count > 1 && MessageBox.Show(this, "Удалить строк: " + rows.Count + "?",
                "Brasanix · Таблицы выбора", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            return;

        Push();
        // Removing from the highest index down keeps the lower indexes valid. Example: rows {2, 5}
        // remove 5 first, then 2.
        foreach (var index in rows.OrderByDescending(i => i))
            _current.RemoveRow(index);

        FillRows();
        RefreshAll();
        // The cursor lands on the smallest removed index, clamped to the new last row.
        SelectCell(Math.Min(rows.Min(), _current.Rows.Count - 1), Math.Max(0, _col));
    }

    /// <summary>
    /// Inserts right of the current column, never before index 1, so the row-name column stays
    /// first; with _col 0 the new column becomes 1.
    /// </summary>
    void ColAdd_Click(object sender, RoutedEventArgs e) => InsertColumn(Math.Max(1, _col + 1));
    void ColInsertRight_Click(object sender, RoutedEventArgs e) => InsertColumn(Math.Max(1, _col + 1));

    void InsertColumn(int at)
    {
        if (_current == null || _current.Deleted) return;

        // New columns default to a length spec in millimeters. The table's InsertColumn returns
        // the index actually used.
        var head = new ColumnHeader { Name = "Столбец " + (_current.Columns.Count + 1), Spec = "length", Unit = "millimeters" };

        Push();
        var index = _current.InsertColumn(at, head);
        _col = index;

        BuildGrid();
        RefreshAll();
        SelectCell(CurrentRow(), index);
    }

    void ColDel_Click(object sender, RoutedEventArgs e)
    {
        if (_current == null || _current.Deleted) return;
        if (_col <= 0)
        {
            Say("Ключевой столбец остаётся", "В первом столбце лежат имена строк — без него таблица перестанет быть таблицей выбора.", MessageBoxImage.Information);
            return;
        }

        // Confirmation is asked only when some row has a non-blank value in the column.
        var filled = _current.Rows.Any(r => _col < r.Count && !string.IsNullOrWhiteSpace(r[_col]));
        if (filled && MessageBox.Show(this, "Удалить столбец «" + LookupValidation.Label(_current.Columns[_col], _col) + "» вместе со значениями?",
                "Brasanix · Таблицы выбора", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
            return;

        Push();
        _current.RemoveColumn(_col);
        // Keeps the pane on the column that slid into this position, or on the new last column.
        _col = Math.Min(_col, _current.Columns.Count - 1);
        BuildGrid();
        RefreshAll();
    }

    void ColLeft_Click(object sender, RoutedEventArgs e) => MoveColumn(-1);
    void ColRight_Click(object sender, RoutedEventArgs e) => MoveColumn(1);

    /// <summary>
    /// When the table refuses the move, nothing else changes. Otherwise the pane follows the moved
    /// column.
    /// </summary>
    void MoveColumn(int delta)
    {
        if (_current == null || _current.Deleted) return;
        if (!_current.MoveColumn(_col, delta)) return;

        _col += delta;
        BuildGrid();
        RefreshAll();
        SelectCell(CurrentRow(), _col);
    }

    /// <summary>
    /// Сортировка меняет только порядок строк на экране — иначе при случайном
    /// клике по заголовку утекал бы порядок строк таблицы выбора.
    /// </summary>
    void SortUp_Click(object sender, RoutedEventArgs e) => SortView(true);
    void SortDown_Click(object sender, RoutedEventArgs e) => SortView(false);

    /// <summary>
    /// Only the view's SortDescriptions change; the rows compare by the text of the chosen column.
    /// </summary>
    void SortView(bool up)
    {
        if (_current == null || _col < 0) return;

        _sortColumn = _col;
        _sortUp = up;

        _rowView.SortDescriptions.Clear();
        _rowView.SortDescriptions.Add(new SortDescription("[" + _col + "].Text", up ? ListSortDirection.Ascending : ListSortDirection.Descending));

        ShowSortNotice();
        RefreshHeads();
    }

    /// <summary>
    /// Shows which column the view is sorted by and puts the arrow on that header only.
    /// </summary>
    void ShowSortNotice()
    {
        var on = _sortColumn >= 0 && _current != null && _sortColumn < _current.Columns.Count;
        SortNotice.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        if (!on) return;

        var h = _current!.Columns[_sortColumn];
        SortText.Text = "Строки показаны по столбцу «"
                        + (string.IsNullOrWhiteSpace(h.Name) ? "столбец " + (_sortColumn + 1) : h.Name)
                        + "» — в семействе порядок пока прежний";

        foreach (DataGridColumn c in Sheet.Columns)
            if (c.Header is ColumnHeadVm vm)
                vm.Sort = vm.Index == _sortColumn ? (_sortUp ? "arrow-up" : "arrow-down") : "";
    }

    /// <summary>
    /// The search is cleared before the order is read back. Otherwise rows hidden by the filter
    /// would be missing from the rebuilt list. The table rows are rebuilt from each GridRow's Row
    /// reference in the view's order, then the view sort is dropped because that order is now the
    /// real one.
    /// </summary>
    void SortKeep_Click(object sender, RoutedEventArgs e)
    {
        if (_current == null || _sortColumn < 0) return;

        // Только после подтверждения — единственное место, где вид остаётся порядком таблицы.
        Push();
        // Clear the search so rows hidden by the filter are written back too.
        Search.Text = "";
        _current.Rows = _rowView.Cast<GridRow>().Select(r => r.Row).ToList();
        DropSort();

        Select(_current);
        _note = "порядок строк записан в черновик";
        RefreshStatus();
    }

    void SortDrop_Click(object sender, RoutedEventArgs e)
    {
        DropSort();
        RefreshHeads();
    }

    /// <summary>
    /// Also called from BuildGrid, so a rebuilt grid never keeps a sort whose column index may have
    /// moved.
    /// </summary>
    void DropSort()
    {
        _sortColumn = -1;
        _rowView.SortDescriptions.Clear();
        SortNotice.Visibility = Visibility.Collapsed;

        foreach (DataGridColumn c in Sheet.Columns)
            if (c.Header is ColumnHeadVm vm) vm.Sort = "";
    }

    /// <summary>
    /// Tints row index with the accent colour and resets earlier accent tints on other rows,
    /// leaving error and warning tints there alone. A negative index clears the accent and repaints
    /// the problem tints.
    /// </summary>
    void HighlightRow(int index)
    {
        for (var r = 0; r < _rows.Count; r++)
        {
            var tint = r == index ? Brush("AccentTint") : System.Windows.Media.Brushes.Transparent;
            foreach (var cell in _rows[r].Cells)
                if (cell.Bg == System.Windows.Media.Brushes.Transparent || r == index || cell.Bg == Brush("AccentTint"))
                    cell.Bg = tint;
        }

        if (index >= 0 && index < _rows.Count) Sheet.ScrollIntoView(_rows[index]);
        if (index < 0) PaintCells();
    }

    // ------------------------------------------------------------ ухо: поля столбца

    ColumnHeader? Head()
    {
        if (_current == null || _col < 0 || _col >= _current.Columns.Count) return null;
        return _current.Columns[_col];
    }

    /// <summary>
    /// The name is written straight into the header. AfterHeadEdit then rebuilds the raw header
    /// text and revalidates.
    /// </summary>
    void ColName_Changed(object sender, TextChangedEventArgs e)
    {
        if (_suppress) return;
        var head = Head();
        if (head == null) return;

        head.Name = ColName.Text ?? "";
        AfterHeadEdit();
    }

    void ColSpec_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_suppress) return;
        var head = Head();
        if (head == null || ColSpec.SelectedItem is not TokenItem item) return;

        // If the new spec does not list the current unit, the unit switches to the spec's first
        // unit. An empty spec clears the unit; an unknown non-empty spec keeps it.
        head.Spec = item.Token;
        var spec = LookupSpecs.Find(head.Spec);
        if (spec != null && !spec.Units.Any(u => Same(u, head.Unit)))
            head.Unit = spec.Units.FirstOrDefault() ?? "";
        if (spec == null && string.IsNullOrEmpty(head.Spec))
            head.Unit = "";

        // The unit list is refilled under _suppress so that ColUnit_Changed does not treat the
        // refill as a user choice.
        _suppress = true;
        FillUnit(head);
        _suppress = false;
        AfterHeadEdit();
    }

    void ColUnit_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_suppress) return;
        var head = Head();
        if (head == null || ColUnit.SelectedItem is not TokenItem item) return;

        // When AskUnit opens the unit dialog, the header keeps its old unit until ApplyUnit writes
        // the new one. Otherwise the unit is set here directly.
        if (item.Token != head.Unit && AskUnit(head, item.Token)) return;

        head.Unit = item.Token;
        AfterHeadEdit();
    }

    void ColRaw_Changed(object sender, TextChangedEventArgs e)
    {
        if (_suppress) return;
        var head = Head();
        if (head == null) return;

        // The whole raw header text is parsed into name, spec and unit. Those three fields replace
        // the header's values and the pane's combos are refilled to match.
        var parsed = ColumnHeader.Parse(ColRaw.Text ?? "");
        head.Name = parsed.Name;
        head.Spec = parsed.Spec;
        head.Unit = parsed.Unit;

        _suppress = true;
        if (!ColName.IsKeyboardFocusWithin) ColName.Text = head.Name;
        FillSpec(head);
        FillUnit(head);
        _suppress = false;
        RefreshAll();
    }

    /// <summary>
    /// The raw field is rewritten from the header only when it is not being typed in.
    /// </summary>
    void AfterHeadEdit()
    {
        var head = Head();
        if (head != null && !ColRaw.IsKeyboardFocusWithin)
        {
            _suppress = true;
            ColRaw.Text = head.Raw;
            _suppress = false;
        }
        RefreshAll();
    }

    /// <summary>
    /// Moving the current cell to another column moves the right pane to that column.
    /// </summary>
    void Sheet_CellChanged(object? sender, EventArgs e)
    {
        if (Sheet.CurrentCell.Column?.Header is ColumnHeadVm vm && vm.Index != _col)
        {
            _col = vm.Index;
            RefreshColumnPane();
            RefreshHeads();
        }
        RefreshCellLabel();
    }

    void Sheet_CellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
    {
        if (e.EditAction != DataGridEditAction.Commit) return;
        // CellEditEnding fires before the edited value reaches the bound cell, so the refresh is
        // queued at Background priority to run after the commit lands.
        Dispatcher.BeginInvoke(new Action(RefreshAll), System.Windows.Threading.DispatcherPriority.Background);
    }

    void Search_Changed(object sender, TextChangedEventArgs e)
    {
        SearchHint.Visibility = (Search.Text ?? "").Length > 0 ? Visibility.Collapsed : Visibility.Visible;
        // The null-conditional call covers the event firing before the constructor assigns
        // _rowView; Refresh re-runs RowVisible on every row.
        _rowView?.Refresh();
    }

    void Tab_Changed(object sender, RoutedEventArgs e)
    {
        // The checked events can fire before the pane fields are assigned, so the method returns
        // until they exist.
        if (PaneColumn == null) return;

        PaneColumn.Visibility = TabColumn.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        PaneProblems.Visibility = TabProblems.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        PaneLinks.Visibility = TabLinks.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    }

    void Problem_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not ProblemRow row || row.Problem == null) return;

        var p = row.Problem;
        // A cell problem jumps to its cell. A column problem opens the column tab on that column.
        // A table-wide problem does nothing.
        if (p.Row >= 0 && p.Col >= 0)
        {
            SelectCell(p.Row, p.Col);
            return;
        }

        if (p.Col >= 0)
        {
            _col = p.Col;
            TabColumn.IsChecked = true;
            RefreshColumnPane();
        }
    }

    /// <summary>
    /// Collapses the left list and the right pane to give the grid the full width, and restores
    /// them on the next click.
    /// </summary>
    void Wide_Click(object sender, RoutedEventArgs e)
    {
        _wide = !_wide;
        LeftColumn.Width = _wide ? new GridLength(0) : new GridLength(280);
        RightColumn.Width = _wide ? new GridLength(0) : new GridLength(336);
        WideLabel.Text = _wide ? "Свернуть" : "Развернуть";
    }

    void Sheet_Key(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Only Ctrl combinations are handled. Setting Handled keeps the DataGrid's own copy and
        // paste from also running.
        if ((System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) != System.Windows.Input.ModifierKeys.Control) return;

        switch (e.Key)
        {
            case System.Windows.Input.Key.Z: Undo_Click(sender, e); e.Handled = true; break;
            case System.Windows.Input.Key.Y: Redo_Click(sender, e); e.Handled = true; break;
            case System.Windows.Input.Key.D: FillDown(); e.Handled = true; break;
            case System.Windows.Input.Key.C: CopyBlock(); e.Handled = true; break;
            case System.Windows.Input.Key.V: PasteBlock(); e.Handled = true; break;
        }
    }

    void CopyBlock()
    {
        if (_current == null) return;

        var done = BrasanixSheetBlock.Copy(Sheet, this);
        if (done == 0) return;

        _note = "скопировано ячеек: " + done;
        RefreshStatus();
    }

    void FillDown()
    {
        if (_current == null) return;
        // Fill-down needs at least two selected rows: the source and a target.
        if (BrasanixSheetBlock.SelectedRows(Sheet).Count < 2) return;

        Push();
        BrasanixSheetBlock.FillDown(Sheet, this);
        RefreshAll();
    }

    void PasteBlock()
    {
        string text;
        // A clipboard read failure is logged, not shown, and the paste is dropped.
        try { text = Clipboard.GetText(); }
        catch (Exception ex) { BrasanixLog.Write("lookup: буфер не прочитался: " + ex.Message); return; }
        if (string.IsNullOrWhiteSpace(text) || _current == null) return;

        var block = BrasanixSheetBlock.Split(text);
        if (block.Count == 0) return;

        // Blocks whose Size is above 400 go to the import panel instead of being pasted straight
        // into the grid.
        if (BrasanixSheetBlock.Size(block) > 400)
        {
            // Огромный блок проще пережевать импортом: там видно, сколько встанет.
            ImportText(text);
            return;
        }

        Push();
        var done = BrasanixSheetBlock.Paste(Sheet, this, block);
        // The note appears only when part of the block did not fit.
        if (done.Dropped > 0) _note = "вставлено " + done.Written + " · не поместилось " + done.Dropped;
        RefreshAll();
    }

    /// <summary>
    /// IBrasanixSheet maps grid columns to table indexes through the header view-model; any other
    /// column gives -1.
    /// </summary>
    int IBrasanixSheet.ColumnOf(DataGridColumn? column) => (column?.Header as ColumnHeadVm)?.Index ?? -1;

    string IBrasanixSheet.Read(object row, int column) => (row as GridRow)?[column]?.Text ?? string.Empty;

    /// <summary>
    /// Returns false when the row or column index has no cell, so the caller can count cells that
    /// were not written.
    /// </summary>
    bool IBrasanixSheet.Write(object row, int column, string text)
    {
        var cell = (row as GridRow)?[column];
        if (cell == null) return false;
        cell.Text = text ?? string.Empty;
        return true;
    }

    // ------------------------------------------------------------ импорт

    void ImportText(string text)
    {
        if (_current == null) return;

        _suppress = true;
        ImpText.Text = text ?? string.Empty;
        ImpSep.SelectedIndex = 0;
        ImpMode.SelectedIndex = 0;
        ImpKeys.SelectedIndex = Math.Max(0, Math.Min(2, _current.KeyColumns - 1));
        ImpHead.IsChecked = false;
        ImpDot.IsChecked = true;
        _suppress = false;

        ShowImport();
        ImportDialog.Visibility = Visibility.Visible;
        ImpText.Focus();
    }

    void CloseImport_Click(object sender, RoutedEventArgs e) => ImportDialog.Visibility = Visibility.Collapsed;

    void Imp_Changed(object sender, RoutedEventArgs e)
    {
        if (_suppress) return;
        ShowImport();
    }

    void ImportFile_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Таблица выбора из CSV",
            Filter = "Таблица выбора (*.csv)|*.csv|Все файлы (*.*)|*.*",
            InitialDirectory = LookupIo.ExchangeDir
        };
        if (dialog.ShowDialog(this) != true) return;

        try { ImpText.Text = LookupCsv.ReadFile(dialog.FileName); }
        catch (Exception ex) { Say("Файл не прочитался", ex.Message, MessageBoxImage.Error); }
    }

    /// <summary>Разбирает текст по выбранному разделителю; строки без данных выкидывает.</summary>
    List<List<string>> ParseImport(out char separator)
    {
        // CRLF is normalised to LF, and lines that are only whitespace are dropped before
        // splitting.
        var raw = (ImpText.Text ?? string.Empty).Replace("\r\n", "\n").Split('\n')
            .Where(l => l.Trim().Length > 0).ToList();

        var picked = Separators[Math.Max(0, ImpSep.SelectedIndex)];
        if (picked == '\0')
        {
            var first = raw.FirstOrDefault() ?? string.Empty;
            // Auto-detect checks the first line only: a tab wins, then a semicolon, otherwise a
            // comma.
            picked = first.IndexOf('\t') >= 0 ? '\t' : first.IndexOf(';') >= 0 ? ';' : ',';
        }

        separator = picked;
        // A plain split on the separator with each value trimmed.
        return raw.Select(l => l.Split(picked).Select(v => v.Trim()).ToList()).ToList();
    }

    /// <summary>
    /// True only for values that contain a comma and parse once commas become dots. Example: "3,5"
    /// is true, "35" is false (no comma), "a,b" is false.
    /// </summary>
    static bool CommaNumber(string value)
    {
        var v = (value ?? string.Empty).Trim();
        return v.IndexOf(',') >= 0
               && double.TryParse(v.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _);
    }

    /// <summary>
    /// Replaces every comma in the trimmed value without checking whether it is a number.
    /// </summary>
    static string Dotted(string value) => (value ?? string.Empty).Trim().Replace(',', '.');

    /// <summary>
    /// Перестраивает предпросмотр под текущий разбор: заголовки столбцов, ключи и
    /// первые строки.
    /// </summary>
    void ShowImport()
    {
        var lines = ParseImport(out var separator);

        var head = ImpHead.IsChecked == true;
        var body = head ? lines.Skip(1).ToList() : lines;

        var dot = ImpDot.IsChecked == true;
        var keys = Math.Max(0, ImpKeys.SelectedIndex) + 1;
        var wide = lines.Count > 0 ? lines.Max(r => r.Count) : 0;
        var commas = body.Sum(r => r.Count(CommaNumber));

        ImpDot.Content = commas > 0
            ? "Заменить запятую на точку в числах (нашлось " + commas + ")"
            : "Заменить запятую на точку в числах";

        var columns = new List<ImportCell>();
        for (var i = 0; i < wide; i++)
            columns.Add(new ImportCell
            {
                Text = i == 0 ? "имя строки" : head && i < lines[0].Count && lines[0][i].Length > 0 ? lines[0][i] : "столбец " + i,
                IsKey = i > 0 && i <= keys
            });

        ImpHeadRow.ItemsSource = columns;
        ImpPreview.ItemsSource = body.Take(6).Select(r => new ImportRow
        {
            Cells = Enumerable.Range(0, wide).Select(i =>
            {
                var value = i < r.Count ? r[i] : string.Empty;
                return new ImportCell
                {
                    Text = dot ? Dotted(value) : value,
                    Bad = !dot && CommaNumber(value)
                };
            }).ToList()
        }).ToList();

        ImpMore.Visibility = body.Count > 6 ? Visibility.Visible : Visibility.Collapsed;
        ImpMore.Text = "и ещё строк: " + Math.Max(0, body.Count - 6);
        ImpPreviewBox.Visibility = body.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        ImpFoot.Text = body.Count > 0
            ? "Строк " + body.Count + " · столбцов " + wide + " · разделитель " + SepName(separator)
            : "Данных пока нет";

        var replace = ImpMode.SelectedIndex == 0;
        ImpGo.IsEnabled = body.Count > 0;
        ImpGoLabel.Text = (replace ? "Заменить таблицу (" : "Дописать строк (") + body.Count + ")";
    }

    /// <summary>
    /// '\0' never gets here, because ParseImport resolves it to a real separator.
    /// </summary>
    static string SepName(char separator) => separator switch
    {
        '\t' => "табуляция",
        ';' => "точка с запятой",
        ',' => "запятая",
        _ => "не понят"
    };

    /// <summary>
    /// A single Push makes the whole import one undo step. Columns grow to the widest line and
    /// never shrink. With a header, non-empty header names overwrite value-column names from index
    /// 1 on. Replace mode clears the rows first; append mode keeps them.
    /// </summary>
    void ImportGo_Click(object sender, RoutedEventArgs e)
    {
        if (_current == null) return;

        var lines = ParseImport(out _);
        var head = ImpHead.IsChecked == true;
        var body = head ? lines.Skip(1).ToList() : lines;
        if (body.Count == 0) return;

        var dot = ImpDot.IsChecked == true;
        // Body is non-empty here, so lines has at least one element and Max is safe.
        var wide = lines.Max(r => r.Count);

        Push();

        while (_current.Columns.Count < wide)
        {
            var index = _current.Columns.Count;
            _current.Columns.Add(new ColumnHeader { Name = head && index < lines[0].Count && lines[0][index].Length > 0 ? lines[0][index] : "Столбец " + (index + 1) });
        }
        if (head)
            for (var i = 1; i < Math.Min(lines[0].Count, _current.Columns.Count); i++)
                if (lines[0][i].Length > 0) _current.Columns[i].Name = lines[0][i];

        if (ImpMode.SelectedIndex == 0) _current.Rows.Clear();

        foreach (var r in body)
        {
            var row = new List<string>();
            // Each imported row is padded with empty strings or cut down to the table's column
            // count.
            for (var i = 0; i < _current.Columns.Count; i++)
            {
                var value = i < r.Count ? r[i] : string.Empty;
                row.Add(dot ? Dotted(value) : value);
            }
            _current.Rows.Add(row);
        }

        // Key count from the combo (index + 1), kept between 1 and Columns.Count - 1. Example:
        // index 2 asks for 3 keys, but a 3-column table gets min(3, 2) = 2.
        _current.KeyColumns = Math.Max(1, Math.Min(Math.Max(0, ImpKeys.SelectedIndex) + 1, _current.Columns.Count - 1));

        ImportDialog.Visibility = Visibility.Collapsed;
        Select(_current);
        _note = "импортировано строк: " + body.Count;
        RefreshStatus();
    }

    /// <summary>
    /// factor is old unit ratio over new unit ratio. Example: millimeters (1) to centimeters (10)
    /// gives 0.1, so a sample 250 previews as 25. Returns false, letting the caller set the unit
    /// directly, when no cell in the column parses as a number or the factor is 1.
    /// </summary>
    bool AskUnit(ColumnHeader head, string unit)
    {
        var factor = UnitFactor(head.Unit) / UnitFactor(unit);
        var sample = _current!.Rows.Select(r => _col < r.Count ? r[_col] : null)
                                   .FirstOrDefault(v => double.TryParse((v ?? "").Replace(',', '.'),
                                       System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _));

        if (sample == null || Math.Abs(factor - 1) < 1e-9) return false;

        _unitTo = unit;
        _unitFactor = factor;

        UnitTitle.Text = LookupSpecs.UnitLabel(head.Unit) + " → " + LookupSpecs.UnitLabel(unit);
        UnitText.Text = "В столбце «" + (string.IsNullOrWhiteSpace(head.Name) ? "без имени" : head.Name) + "» уже есть числа. Пересчитать их или только сменить заголовок?";

        var value = double.Parse(sample.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
        UnitSample.Text = sample;
        UnitSampleTo.Text = System.Math.Round(value * factor, 3).ToString(System.Globalization.CultureInfo.InvariantCulture);
        UnitSampleNote.Text = "при пересчёте · " + sample + " при «оставить»";

        UnitDialog.Visibility = Visibility.Visible;
        return true;
    }

    /// <summary>
    /// Ratios relative to a base of 1: millimeters for lengths, and for masses the unit that tons
    /// (1000) and grams (0.001) are measured against. Unknown units also count as 1.
    /// </summary>
    static double UnitFactor(string unit) => (unit ?? string.Empty).ToLowerInvariant() switch
    {
        "centimeters" => 10,
        "decimeters" => 100,
        "meters" => 1000,
        "tons" or "tonnes" => 1000,
        "grams" => 0.001,
        _ => 1
    };

    /// <summary>
    /// RefreshColumnPane resets the unit combo to the header's unit, which AskUnit left unchanged.
    /// </summary>
    void UnitCancel_Click(object sender, RoutedEventArgs e)
    {
        UnitDialog.Visibility = Visibility.Collapsed;
        _unitTo = null;
        RefreshColumnPane();
    }

    void UnitKeep_Click(object sender, RoutedEventArgs e) => ApplyUnit(false);
    void UnitConvert_Click(object sender, RoutedEventArgs e) => ApplyUnit(true);

    /// <summary>
    /// "Keep" changes only the header unit. "Convert" also multiplies every parseable value, rounds
    /// it to 6 decimals and writes it back with a dot. Values that do not parse stay as they are.
    /// </summary>
    void ApplyUnit(bool convert)
    {
        if (_current == null || _unitTo == null) return;

        Push();
        _current.Columns[_col].Unit = _unitTo;

        if (convert)
            foreach (var r in _current.Rows)
                if (_col < r.Count && double.TryParse((r[_col] ?? "").Replace(',', '.'),
                        System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v))
                    r[_col] = System.Math.Round(v * _unitFactor, 6).ToString(System.Globalization.CultureInfo.InvariantCulture);

        UnitDialog.Visibility = Visibility.Collapsed;
        _unitTo = null;
        Select(_current);
    }

    // ------------------------------------------------------------ записать в семейство

    void Revert_Click(object sender, RoutedEventArgs e)
    {
        var dirty = Dirty();
        if (dirty.Count == 0) return;

        if (MessageBox.Show(this, "Вернуть все таблицы к тому, что лежит в семействе? Правок пропадёт: " + dirty.Count + ".",
                "Brasanix · Таблицы выбора", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
            return;

        Reload(_current?.Name);
    }

    void Apply_Click(object sender, RoutedEventArgs e)
    {
        var dirty = Dirty();
        if (dirty.Count == 0) return;

        ShowApplyDialog(dirty);
    }

    /// <summary>
    /// The error total counts only dirty tables that are not being deleted. Deleted and new tables
    /// get a single summary line. Existing tables are compared with their Baseline so the dialog
    /// lists concrete changes. When the diff finds nothing and the name is unchanged, the line says
    /// the row order seen in the grid will be written.
    /// </summary>
    void ShowApplyDialog(List<LookupTable> dirty)
    {
        var groups = new List<ApplyGroup>();
        var errors = dirty.Where(t => !t.Deleted)
                          .Sum(t => Problems(t).Count(p => p.Sev == Severity.Error));

        foreach (var t in dirty)
        {
            var g = new ApplyGroup { Table = t.Name };

            if (t.Deleted)
            {
                g.Summary = "будет удалена";
                g.Lines.Add(Line("−", "Таблица целиком", "удаляется из семейства", "SevError"));
                groups.Add(g);
                continue;
            }

            if (t.IsNew)
            {
                g.Summary = "новая таблица · строк " + t.Rows.Count;
                g.Lines.Add(Line("+", "Таблица целиком", "добавляется: строк " + t.Rows.Count + " · столбцов " + t.Columns.Count + " · ключей " + t.KeyColumns, "SevOk"));
                groups.Add(g);
                continue;
            }

            // Честный разбор вместо общих слов: что и где меняется относительно
            // того, что лежит в семействе сейчас.
            var diff = LookupDiff.Compare(t.Baseline(), t);

            var parts = new List<string>();
            if (t.Renamed) parts.Add("переименована");
            parts.Add(diff.Summary);
            g.Summary = string.Join(" · ", parts);

            if (t.Renamed)
                g.Lines.Add(new ApplyLine { Mark = "~", Where = "Имя таблицы", Was = t.OriginalName, Now = t.Name, Paired = true, Tone = Brush("Accent") });

            foreach (var c in diff.Changes.Take(ApplyLinesShown))
                g.Lines.Add(new ApplyLine { Mark = Mark(c.Kind), Where = c.Where, Was = c.Was, Now = c.Now, Paired = c.Paired, Tone = Brush(Tone(c.Kind)) });

            var more = diff.Changes.Count - ApplyLinesShown;
            if (more > 0) g.Lines.Add(Line("", "", "…и ещё правок: " + more, "Text3"));

            if (!diff.Any && !t.Renamed)
                g.Lines.Add(Line("~", "Порядок строк", "записывается тот, что виден в сетке", "Text2"));

            var problems = Problems(t).Count(p => p.Sev == Severity.Error);
            if (problems > 0) g.Lines.Add(Line("!", "Ошибок в таблице", problems.ToString(), "SevError"));

            groups.Add(g);
        }

        ApplyList.ItemsSource = groups;

        var hasErrors = errors > 0;
        ApplyBanner.Background = Brush(hasErrors ? "ErrTint" : "OkTint");
        ApplyBanner.BorderBrush = Brush(hasErrors ? "ErrLine" : "OkLine");
        ApplyBannerIcon.Stroke = Brush(hasErrors ? "SevError" : "SevOk");
        ApplyBannerIcon.Data = BrasanixIcons.Of(hasErrors ? "octagon-alert" : "circle-check");
        ApplyBannerTitle.Foreground = Brush(hasErrors ? "SevError" : "SevOk");
        ApplyBannerTitle.Text = hasErrors ? "В таблицах ошибок: " + errors : "Правок к записи: " + dirty.Count;
        ApplyBannerText.Text = hasErrors
            ? "Revit примет файл, но формулы по таким строкам вернут значение по умолчанию. Правки можно записать и позже вернуться к ошибкам."
            : "Ошибок нет — таблицы уйдут в семейство целиком.";

        ApplyGoLabel.Text = "Записать в семейство (" + dirty.Count + ")";
        ApplyDialog.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Builds a single-text line; the text goes into Now with no Was value.
    /// </summary>
    ApplyLine Line(string mark, string where, string text, string tone)
        => new() { Mark = mark, Where = where, Now = text, Tone = Brush(tone) };

    /// <summary>
    /// Additions get "+", removals "−", and every other change kind "~".
    /// </summary>
    static string Mark(ChangeKind kind) => kind switch
    {
        ChangeKind.RowAdded or ChangeKind.ColumnAdded => "+",
        ChangeKind.RowRemoved or ChangeKind.ColumnRemoved => "−",
        _ => "~"
    };

    static string Tone(ChangeKind kind) => kind switch
    {
        ChangeKind.RowAdded or ChangeKind.ColumnAdded => "SevOk",
        ChangeKind.RowRemoved or ChangeKind.ColumnRemoved => "SevError",
        _ => "Accent"
    };

    void CloseApply_Click(object sender, RoutedEventArgs e) => ApplyDialog.Visibility = Visibility.Collapsed;

    /// <summary>
    /// Hides the dialog, then writes.
    /// </summary>
    void ApplyGo_Click(object sender, RoutedEventArgs e)
    {
        ApplyDialog.Visibility = Visibility.Collapsed;
        WriteToFamily();
    }

    /// <summary>
    /// Dirty is recomputed at write time. On failure the full exception is logged, the message is
    /// shown and the drafts are kept. On success Reload replaces the drafts with what the family
    /// now holds, and the summary reports the result.
    /// </summary>
    void WriteToFamily()
    {
        var dirty = Dirty();
        if (dirty.Count == 0) return;

        ApplyResult result;
        try { result = LookupIo.Apply(_doc, dirty); }
        catch (Exception ex)
        {
            BrasanixLog.Write("lookup: применение упало: " + ex);
            Say("Записать не удалось", ex.Message, MessageBoxImage.Error);
            return;
        }

        if (result.Written > 0 || result.Removed > 0) _applied = true;

        Reload(_current?.Name);
        Say("Таблицы выбора", result.Summary, result.Bad ? MessageBoxImage.Warning : MessageBoxImage.Information);
    }

    /// <summary>
    /// Runs the base handlers first and respects a cancel they set. It asks only when unwritten
    /// drafts remain.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        if (e.Cancel) return;

        var dirty = Dirty();
        if (dirty.Count == 0) return;

        if (MessageBox.Show(this, "Не записано таблиц: " + dirty.Count + ".\n\nЗакрыть, не записывая?",
                "Brasanix · Таблицы выбора", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
            e.Cancel = true;
    }

    public bool Applied => _applied;

    // ------------------------------------------------------------ мелочи

    int CurrentRow()
    {
        if (_current == null) return -1;

        if (Sheet.CurrentCell.Item is not GridRow row) return _current.Rows.Count - 1;
        return _current.Rows.IndexOf(row.Row);
    }

    /// <summary>
    /// Distinct indexes in the order the cells were selected. Falls back to the current row when
    /// the selection holds no rows.
    /// </summary>
    List<int> SelectedRows()
    {
        var result = new List<int>();
        if (_current == null) return result;

        foreach (var info in Sheet.SelectedCells)
        {
            if (info.Item is not GridRow row) continue;
            var index = _current.Rows.IndexOf(row.Row);
            if (index >= 0 && !result.Contains(index)) result.Add(index);
        }

        if (result.Count == 0)
        {
            var current = CurrentRow();
            if (current >= 0) result.Add(current);
        }

        return result;
    }

    /// <summary>
    /// Out-of-range positions are ignored. A row hidden by the search can't be selected, so the
    /// search is cleared first.
    /// </summary>
    void SelectCell(int row, int col)
    {
        if (row < 0 || col < 0 || row >= _rows.Count || col >= Sheet.Columns.Count) return;
        if (!RowVisible(_rows[row])) Search.Text = "";

        var info = new DataGridCellInfo(_rows[row], Sheet.Columns[col]);
        Sheet.SelectedCells.Clear();
        Sheet.CurrentCell = info;
        Sheet.SelectedCells.Add(info);
        Sheet.ScrollIntoView(_rows[row], Sheet.Columns[col]);
        Sheet.Focus();
    }

    /// <summary>
    /// Trimmed, case-insensitive match against tables not marked for deletion. A taken name tries "
    /// (2)" up to " (499)", e.g. "Трубы" becomes "Трубы (2)". If all of those are taken, the base
    /// name comes back.
    /// </summary>
    string Unique(string name)
    {
        var wanted = (name ?? "").Trim();
        if (wanted.Length == 0) wanted = "Таблица";

        if (!_drafts.Any(t => !t.Deleted && Same(t.Name, wanted))) return wanted;

        for (var i = 2; i < 500; i++)
        {
            var candidate = wanted + " (" + i + ")";
            if (!_drafts.Any(t => !t.Deleted && Same(t.Name, candidate))) return candidate;
        }

        return wanted;
    }

    /// <summary>
    /// Trims both sides and compares ignoring case; null counts as empty.
    /// </summary>
    static bool Same(string a, string b)
        => string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.CurrentCultureIgnoreCase);

    /// <summary>
    /// Russian plural choice: tens 11–14 take the "many" form, then a last digit of 1 takes "one"
    /// and 2–4 take "few". Example: 1 "строка", 3 "строки", 12 "строк", 21 "строка", 25 "строк".
    /// </summary>
    static string Plural(int count, string one, string few, string many)
    {
        var tens = count % 100;
        var ones = count % 10;
        var word = tens >= 11 && tens <= 14 ? many : ones == 1 ? one : ones >= 2 && ones <= 4 ? few : many;
        return count + " " + word;
    }

    /// <summary>
    /// Looks up the current theme's brush by key through the window's resources.
    /// </summary>
    System.Windows.Media.Brush Brush(string key) => BrasanixTheme.Brush(Resources, key);

    void Say(string title, string text, MessageBoxImage icon)
        => MessageBox.Show(this, text, "Brasanix · " + title, MessageBoxButton.OK, icon);

    /// <summary>
    /// One undo or redo step: the table it belongs to plus copies of its headers, rows and key
    /// count.
    /// </summary>
    sealed class Snapshot
    {
        public LookupTable Table = null!;
        public List<ColumnHeader> Columns = new();
        public List<List<string>> Rows = new();
        public int Keys;
    }
}
