/*
 * Edits the formulas of the parameters in one family document. It reads a FamilySnapshot and keeps
 * every unsaved change on a draft: new formula text in _drafts, parameters created here in
 * _newParams, and parameters marked for removal in _deleted. Values and diagnostics come from two
 * FormulaEngine instances. One reads draft formulas through DraftFormulaOf and the other reads the
 * stored formulas, so each type can show the value before and after an edit. RefreshAll repaints
 * the list and RefreshSelection repaints the editor panel, and FormulaApply.Run writes all pending
 * edits at once. Around the input field sit a syntax overlay, autocomplete and signature hints, a
 * stepwise size_lookup builder, a small dependency graph and a pannable link map. Programmatic
 * changes to controls set the shared _suppress flag first, so their change handlers do not react
 * to them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Brasanix.Core;
using Brasanix.Core.Ui;
using Brasanix.Module.Formula.Engine;
using Document = Autodesk.Revit.DB.Document;
using WPoint = System.Windows.Point;

namespace Brasanix.Module.Formula.Ui;

public partial class FormulaWindow : Window
{
    /// <summary>
    /// WriteToFamily sets this once a write reports Applied &gt; 0, and nothing clears it, so it
    /// stays true even if a later write in the same window fails.
    /// </summary>
    public bool Applied => _applied;

    private void ShowApplyDialog(List<FormulaEdit> edits)
    {
        // Only edits that still resolve to a snapshot parameter and have a non-empty new formula
        // are checked. Removal edits carry an empty Now, so they can never appear in this list.
        // The check uses the currently selected type index only.
        var bad = edits.Select(ed => new { ed, p = _snap.Find(ed.Name) })
            .Where(x => x.p != null && !string.IsNullOrEmpty(x.ed.Now)
                        && FormulaDiagnostics.Check(x.p, x.ed.Now, _engine, _typeIndex).Kind == DiagKind.Error)
            .Select(x => x.ed.Name).ToList();

        // A single flag drives the banner brushes, icon and wording, so the error and ok looks
        // cannot get mixed.
        bool hasBad = bad.Count > 0;
        ApplyBanner.Background = Brush(hasBad ? "ErrTint" : "OkTint");
        ApplyBanner.BorderBrush = Brush(hasBad ? "ErrLine" : "OkLine");
        ApplyBannerIcon.Stroke = Brush(hasBad ? "SevError" : "SevOk");
        ApplyBannerIcon.Data = BrasanixIcons.Of(hasBad ? "octagon-alert" : "circle-check");
        ApplyBannerTitle.Foreground = Brush(hasBad ? "SevError" : "SevOk");
        ApplyBannerTitle.Text = hasBad
            ? "Формул с ошибками: " + bad.Count
            : "Правок к записи: " + edits.Count;
        ApplyBannerText.Text = hasBad
            ? "Revit откажет всей транзакции. Исправьте их или снимите правку."
            : "Все формулы считаются, единицы сходятся на всех типоразмерах.";

        // Cards are rebuilt each time the dialog opens. A card is marked bad by matching names
        // against the list computed above.
        ApplyRows.Children.Clear();
        foreach (var e in edits)
            ApplyRows.Children.Add(EditCard(e, bad.Contains(e.Name)));

        // The count shown is edits.Count. On confirm, WriteToFamily builds its own list again
        // through DirtyEdits rather than reusing this one.
        ApplyGoLabel.Text = "Записать в семейство (" + edits.Count + ")";
        ApplyDialog.Visibility = Visibility.Visible;
    }

    private UIElement EditCard(FormulaEdit edit, bool bad)
    {
        // Clicking the card leaves the dialog and jumps to the parameter, so a broken formula can
        // be fixed before trying again.
        var card = new Border
        {
            Style = (Style)FindResource("Card"),
            Margin = new Thickness(0, 0, 0, 8),
            Padding = new Thickness(10),
            Cursor = System.Windows.Input.Cursors.Hand,
            ToolTip = "Перейти к параметру",
        };
        // Bad cards take the error row tint and outline from the theme, on top of the Card style.
        if (bad) { card.Background = Brush("ErrRow"); card.BorderBrush = Brush("ErrLine"); }

        var body = new StackPanel();
        var name = new TextBlock { Style = (Style)FindResource("TRow"), Text = edit.Name };
        if (bad) name.Foreground = Brush("SevError");
        // A removal is shown by striking through the name, and below it a fixed note replaces the
        // "becomes" line.
        if (edit.Remove) name.TextDecorations = TextDecorations.Strikethrough;
        body.Children.Add(name);

        // The old formula line is shown for every card, and for new parameters it is empty and
        // falls back to its placeholder text.
        body.Children.Add(Line("было", edit.Was, true));
        if (edit.Remove)
        {
            body.Children.Add(new TextBlock
            {
                Style = (Style)FindResource("TCap"),
                Margin = new Thickness(0, 4, 0, 0),
                TextWrapping = TextWrapping.Wrap,
                Foreground = Brush("SevError"),
                Text = "станет: параметра в семействе не будет",
            });
        }
        else
        {
            body.Children.Add(Line("станет", edit.Now, false));
        }

        card.Child = body;
        // The click only closes the dialog and selects the parameter. Nothing is written.
        card.MouseLeftButtonUp += (s, e) =>
        {
            ApplyDialog.Visibility = Visibility.Collapsed;
            Select(edit.Name);
        };
        return card;
    }

    /// <summary>
    /// Builds one caption plus formula row. The caption column is fixed at 56 px and the formula
    /// wraps in the remaining star column.
    /// </summary>
    private UIElement Line(string caption, string formula, bool old)
    {
        var grid = new Grid { Margin = new Thickness(0, 4, 0, 0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(56) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var cap = new TextBlock { Style = (Style)FindResource("TCap"), Text = caption, VerticalAlignment = VerticalAlignment.Top };
        Grid.SetColumn(cap, 0);
        grid.Children.Add(cap);

        var text = new TextBlock
        {
            FontFamily = (FontFamily)FindResource("FMono"),
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
        };
        // Empty or whitespace text gets a quiet placeholder. Whether it reads as "there was no
        // formula" or "formula will be removed" depends on the old flag.
        if (string.IsNullOrWhiteSpace(formula))
        {
            text.Style = (Style)FindResource("TQuiet");
            text.Text = old ? "формулы не было" : "формула будет удалена";
        }
        else
        {
            // Non-empty formulas are coloured, and the old one is also dimmed to 75 % opacity so
            // the new line stands out.
            Colorize(text, formula, old);
            if (old) text.Opacity = 0.75;
        }
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);
        return grid;
    }

    private void Colorize(TextBlock target, string formula, bool old)
    {
        // Clearing first lets the same TextBlock be coloured again without runs piling up.
        target.Inlines.Clear();
        // The old formula is not tokenized. It becomes one run in the secondary text colour.
        if (old)
        {
            target.Inlines.Add(new Run(formula) { Foreground = Brush("Text2") });
            return;
        }
        // The new formula is scanned against the snapshot so parameter names resolve. Unknown
        // tokens take the error colour and everything else falls back to the plain text brush.
        foreach (var t in FormulaLexer.Scan(formula, _snap))
        {
            var run = new Run(t.Text);
            switch (t.Kind)
            {
                case TokKind.Param:   run.Foreground = Brush("SynParam");  break;
                case TokKind.Func:    run.Foreground = Brush("SynFunc");   run.FontWeight = FontWeights.Bold; break;
                case TokKind.Number:  run.Foreground = Brush("SynNum");    break;
                case TokKind.Unit:    run.Foreground = Brush("SynUnit");   break;
                case TokKind.Text:    run.Foreground = Brush("SynText");   break;
                case TokKind.Unknown: run.Foreground = Brush("SevError");  break;
                default:              run.Foreground = Brush("Text1");     break;
            }
            target.Inlines.Add(run);
        }
    }

    private void CloseApply_Click(object sender, RoutedEventArgs e) => ApplyDialog.Visibility = Visibility.Collapsed;

    private void ApplyGo_Click(object sender, RoutedEventArgs e)
    {
        // The dialog is hidden before the write, because WriteToFamily reports its result through
        // its own message box.
        ApplyDialog.Visibility = Visibility.Collapsed;
        WriteToFamily();
    }

    private readonly Document _doc;
    /// <summary>
    /// Current read of the family. Reload replaces it, and created parameters are added to and
    /// removed from it directly.
    /// </summary>
    private FamilySnapshot _snap;
    /// <summary>
    /// Evaluates with draft formulas (DraftFormulaOf), so displayed values reflect unsaved edits.
    /// </summary>
    private FormulaEngine _engine;
    /// <summary>
    /// Evaluates with the stored formulas. BuildTypeTable compares its output with _engine to show
    /// what an edit changes per type.
    /// </summary>
    private FormulaEngine _orig;
    private ICollectionView _view;
    private List<SizeTable> _tables = new();
    private double _mapZoom = 1;
    private List<string> _collapsedBeforePick;
    /// <summary>
    /// Parameters created in this window and not yet written. They live in _snap too, and
    /// RestoreNewParams puts them back after each re-read.
    /// </summary>
    private readonly List<ParamInfo> _newParams = new();
    /// <summary>
    /// Names marked for removal. They are compared ordinally and cleared per name once a write
    /// succeeds.
    /// </summary>
    private readonly HashSet<string> _deleted = new(StringComparer.Ordinal);
    private readonly ObservableCollection<StepChip> _steps = new();
    private readonly ObservableCollection<KeyPick> _keys = new();
    private string _wizColumn = string.Empty;
    private string _wizDefault = "0";
    private string _selName;
    /// <summary>
    /// Index into _snap.Types used for every evaluation and diagnostic shown. Reload resets it to 0
    /// when it falls out of range.
    /// </summary>
    private int _typeIndex;
    /// <summary>
    /// Shared guard that change handlers check, so values set from code are not taken as user
    /// input.
    /// </summary>
    private bool _suppress;
    private bool _applied;
    /// <summary>
    /// True while wizard lists are being filled from code, so their selection and text handlers
    /// ignore those changes.
    /// </summary>
    private bool _wizFilling;
    /// <summary>
    /// Becomes true after the first successful overlay alignment. Later repaints then skip the
    /// measuring pass.
    /// </summary>
    private bool _aligned;
    /// <summary>
    /// Insert value of the extra palette entry. Palette_Click opens the wizard instead of inserting
    /// text when it sees it.
    /// </summary>
    private const string WizardTag = "@wizard";
    /// <summary>
    /// One indent step of three spaces, used by Tab, Shift+Tab and the Enter auto-indent.
    /// </summary>
    private const string Pad = "   ";
    private DispatcherTimer _defer;
    /// <summary>
    /// Name of the list row under the mouse. While set, it takes priority over the caret for
    /// highlighting in the overlay.
    /// </summary>
    private string _hoverName;
    private LinkMap _linkMap;
    private bool _mapDragging;
    private bool _mapMoved;
    private bool _mapLonersOpen;
    /// <summary>
    /// Last mouse position during a map drag. It is updated on every move, so each move pans by its
    /// own small delta.
    /// </summary>
    private WPoint _mapGrab;
    private Size _mapSize;

    private void ReadTables()
    {
        // Only the field is replaced. The engines keep the list they were given until Reload or
        // WizEdit_Click assigns the new one.
        _tables = SizeTables.Read(_doc);
    }

    private SizeTable TableByName(string name)
    {
        // Spaces and surrounding double quotes are removed, so a quoted name such as "Sizes"
        // matches a table named Sizes, ignoring case in the current culture.
        string wanted = (name ?? string.Empty).Trim().Trim('"');
        return _tables.FirstOrDefault(t => string.Equals(t.Name, wanted, StringComparison.CurrentCultureIgnoreCase));
    }

    private void UpdateSchema()
    {
        string text = Input.Text ?? string.Empty;
        int caret = Input.CaretIndex;
        // Inside a size_lookup call the panel shows the argument schema with the current argument
        // highlighted. Otherwise it falls back to the signature of the enclosing function.
        var spot = SizeLookupHints.At(text, caret);
        if (spot.Inside)
        {
            var table = TableByName(spot.Table);
            Schema.Inlines.Clear();
            foreach (var part in SizeLookupHints.Schema(spot, table))
            {
                Schema.Inlines.Add(new Run(part.Text)
                {
                    Foreground = Brush(part.Current ? "Accent" : "Text3"),
                    FontWeight = part.Current ? FontWeights.Bold : FontWeights.Normal,
                });
            }
            SchemaHint.Text = SizeLookupHints.Title(spot.Arg, table);
            SigBox.Visibility = Visibility.Visible;
            return;
        }

        // With the caret outside any named call, the hint box is hidden.
        var func = EnclosingFunction(text, caret);
        if (func == null)
        {
            SigBox.Visibility = Visibility.Collapsed;
            return;
        }
        Schema.Inlines.Clear();
        Schema.Inlines.Add(new Run(func.Signature) { Foreground = Brush("SynFunc"), FontWeight = FontWeights.Bold });
        SchemaHint.Text = func.Hint;
        SigBox.Visibility = Visibility.Visible;
    }

    /// <summary>Функция, в скобках которой стоит курсор: идём назад, пропуская закрытые пары.</summary>
    private static FuncFact EnclosingFunction(string text, int caret)
    {
        // Walks left from the caret, counting closed pairs. In "if(max(b), c|" the ')' raises
        // depth to 1, the '(' of max lowers it back, and the '(' of if is the unmatched one.
        int depth = 0;
        for (int i = Math.Min(caret, text.Length) - 1; i >= 0; i--)
        {
            char ch = text[i];
            if (ch == ')') { depth++; continue; }
            if (ch != '(') continue;
            if (depth > 0) { depth--; continue; }

            // Whitespace between the name and '(' is skipped, so "max (" also resolves. A bare '('
            // with no identifier before it ends the search with null instead of looking further
            // out.
            int end = i;
            while (end > 0 && char.IsWhiteSpace(text[end - 1])) end--;
            int start = end;
            while (start > 0 && (char.IsLetterOrDigit(text[start - 1]) || text[start - 1] == '_')) start--;
            if (start >= end) return null;
            return FormulaFacts.Func(text.Substring(start, end - start));
        }
        return null;
    }

    private bool LookupAutocomplete(string word)
    {
        // The return value tells the caller whether the caret sits inside a size_lookup. When it
        // does, the generic parameter and function list must not replace this one.
        var spot = SizeLookupHints.At(Input.Text ?? string.Empty, Input.CaretIndex);
        if (!spot.Inside) return false;

        var table = TableByName(spot.Table);
        var items = new List<AcItem>();
        switch (spot.Arg)
        {
            // The argument position picks the list: tables, then quoted column names, then default
            // values, then key parameters.
            case 0:
                items.AddRange(_tables.Where(t => Fits(t.Name, word))
                    .Select(t => new AcItem { Kind = "Т", Name = t.Name, Meta = t.Meta }));
                break;
            case 1:
                if (table != null)
                    items.AddRange(table.Values.Where(c => Fits(c.Name, word))
                        .Select(c => new AcItem
                        {
                            Kind = "С", Name = "\"" + c.Name + "\"", Meta = c.Unit.Length > 0 ? c.Unit : "без единицы",
                        }));
                break;
            case 2:
                // The defaults offered are at most six distinct non-blank values of the chosen
                // column that match the typed word.
                var column = table?.Values.FirstOrDefault(c => string.Equals(c.Name, spot.Column, StringComparison.CurrentCultureIgnoreCase));
                if (column != null)
                    items.AddRange(column.Values.Select(v => (v ?? string.Empty).Trim()).Where(v => v.Length > 0).Distinct()
                        .Where(v => Fits(v, word)).Take(6)
                        .Select(v => new AcItem { Kind = "0", Name = v, Meta = "есть в столбце" }));
                // A literal 0 is always appended for the default argument, even when no column
                // resolved.
                items.Add(new AcItem { Kind = "0", Name = "0", Meta = "если строка не найдена" });
                break;
            default:
                // Arguments from index 3 on are keys. Subtracting 3 gives the table column that
                // key is compared against.
                items.AddRange(KeyItems(table, spot.Arg - 3, word));
                break;
        }

        // An empty list still returns true, with the popup closed, so UpdateAutocomplete does not
        // fall through to the generic list.
        if (items.Count == 0)
        {
            AcPopup.IsOpen = false;
            return true;
        }
        AcHead.Text = SizeLookupHints.Title(spot.Arg, table);
        AcList.ItemsSource = items;
        AcList.SelectedIndex = 0;
        PlaceAcPopup();
        AcPopup.IsOpen = true;
        return true;
    }

    private IEnumerable<AcItem> KeyItems(SizeTable table, int keyIndex, string word)
    {
        // A missing table or an out-of-range key index leaves wanted null, and the list is then
        // sorted by name only.
        var columns = table == null ? new List<SizeColumn>() : table.Values.ToList();
        string wanted = keyIndex >= 0 && keyIndex < columns.Count ? columns[keyIndex].Name : null;
        // Opaque kinds and the parameter being edited are excluded. A parameter whose name equals
        // the expected column goes first and is labelled as matching it.
        return _snap.Params
            .Where(p => !BrasanixParamKinds.IsOpaque(p.Kind) && p.Name != _selName)
            .Where(p => Fits(p.Name, word))
            .OrderBy(p => wanted != null && string.Equals(p.Name, wanted, StringComparison.CurrentCultureIgnoreCase) ? 0 : 1)
            .ThenBy(p => p.Name, StringComparer.CurrentCulture)
            .Select(p => new AcItem
            {
                Kind = "#",
                Name = p.Name,
                Meta = wanted != null && string.Equals(p.Name, wanted, StringComparison.CurrentCultureIgnoreCase)
                    ? "совпал со столбцом"
                    : Meta(p),
            });
    }

    private bool JustOpenedLookup()
    {
        string text = Input.Text ?? string.Empty;
        int caret = Input.CaretIndex;
        // This fires only when the character just before the caret is '(' and that bracket opens
        // argument 0 of a size_lookup. In that case Input_Changed forces the table list to open.
        if (caret <= 0 || caret > text.Length || text[caret - 1] != '(') return false;
        var spot = SizeLookupHints.At(text, caret);
        return spot.Inside && spot.Arg == 0;
    }

    /// <summary>
    /// An empty word matches everything. Otherwise the match is a case-insensitive substring search
    /// in the current culture.
    /// </summary>
    private static bool Fits(string value, string word)
        => string.IsNullOrEmpty(word) || (value ?? string.Empty).IndexOf(word, StringComparison.CurrentCultureIgnoreCase) >= 0;

    private void OpenMap_Click(object sender, RoutedEventArgs e) => OpenMap();

    private void OpenMap_Text(object sender, MouseButtonEventArgs e) => OpenMap();

    private void OpenMap()
    {
        if (_snap == null) return;
        // The search box is cleared under _suppress, so MapSearch_Changed does not repaint a map
        // that is about to be replaced.
        _suppress = true;
        MapSearch.Text = "";
        _suppress = false;
        MapSearchHint.Visibility = Visibility.Visible;

        // The map reads draft formulas and draft values, so it shows unsaved edits. Here marks the
        // parameter currently being edited.
        _linkMap = new LinkMap(_snap, DraftFormulaOf, MapValue, Brush) { Here = _selName };
        _linkMap.Clicked += Node_Clicked;
        _mapSize = _linkMap.Draw(MapCanvas);
        MapChrome();
        Map.Visibility = Visibility.Visible;
        // FitMap needs MapHost to have a size. It is deferred until layout after the overlay
        // becomes visible, because it returns early while ActualWidth is still below 1.
        Dispatcher.BeginInvoke((Action)FitMap, DispatcherPriority.Loaded);
    }

    private void CloseMap_Click(object sender, RoutedEventArgs e) => CloseMap();

    private void CloseMap()
    {
        Map.Visibility = Visibility.Collapsed;
        // The canvas is emptied and the map dropped, so later repaint calls return early until the
        // map is opened again.
        MapCanvas.Children.Clear();
        _linkMap = null;
    }

    private void RepaintMap()
    {
        if (Map.Visibility != Visibility.Visible || _linkMap == null) return;
        // The old map's handler is detached before it is replaced, and its Here, Pick and Find are
        // carried over. A theme change or refresh therefore keeps the user's focus on the map.
        var old = _linkMap;
        old.Clicked -= Node_Clicked;
        _linkMap = new LinkMap(_snap, DraftFormulaOf, MapValue, Brush) { Here = old.Here, Pick = old.Pick, Find = old.Find };
        _linkMap.Clicked += Node_Clicked;
        _mapSize = _linkMap.Draw(MapCanvas);
        MapChrome();
    }

    private string MapValue(ParamInfo p)
    {
        // Evaluation failures are shown on the map node as the error text instead of stopping the
        // drawing.
        try { return _engine.Display(p, _typeIndex); }
        catch { return "ошибка"; }
    }

    private void Window_Key(object sender, KeyEventArgs e)
    {
        // While the map is open, only Escape is handled here and every other key passes through.
        if (Map.Visibility == Visibility.Visible)
        {
            if (e.Key != Key.Escape) return;
            CloseMap();
            e.Handled = true;
            return;
        }
        // Ctrl+M opens the map unless the wizard or the apply dialog is showing.
        if (e.Key != Key.M || (Keyboard.Modifiers & ModifierKeys.Control) != ModifierKeys.Control) return;
        if (Wizard.Visibility == Visibility.Visible || ApplyDialog.Visibility == Visibility.Visible) return;
        OpenMap();
        e.Handled = true;
    }

    private void MapChrome()
    {
        MapFamily.Text = _snap.FamilyName;
        // The island count is shown only when there is more than one.
        MapStat.Text = "в формулах: " + _linkMap.Count + " из " + _snap.Params.Count
                       + (_linkMap.Islands > 1 ? " · кустов: " + _linkMap.Islands : "");
        MapCycleChip.Visibility = _linkMap.Cycles > 0 ? Visibility.Visible : Visibility.Collapsed;
        MapCycleText.Text = "круговых ссылок: " + _linkMap.Cycles;
        MapNote.Visibility = _linkMap.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        MapLonersHead.Visibility = _linkMap.Loners.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        MapLonersText.Text = "не участвуют в формулах: " + _linkMap.Loners.Count;
        MapLoners.ItemsSource = _linkMap.Loners;
        MapPicked();
    }

    private void MapPicked()
    {
        MapPickInfo.Text = _linkMap.PickInfo;
        // The clear button shows while either a pick or a search string is active.
        MapClearPick.Visibility = _linkMap.Pick == null && MapSearch.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private void MapSearch_Changed(object sender, TextChangedEventArgs e)
    {
        // Ignored while the box is being reset from code or while no map exists.
        if (_suppress || _linkMap == null) return;
        _linkMap.Find = MapSearch.Text;
        _linkMap.Repaint();
        MapSearchHint.Visibility = MapSearch.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        MapPicked();
    }

    private void MapClear_Click(object sender, RoutedEventArgs e)
    {
        // Clears the pick and the search together, then repaints once.
        _linkMap.Pick = null;
        MapSearch.Text = "";
        _linkMap.Find = "";
        _linkMap.Repaint();
        MapPicked();
    }

    private void MapCycles_Click(object sender, MouseButtonEventArgs e)
    {
        // When there are no cycles there is nothing to jump to. Otherwise the first cycle node is
        // picked and centred.
        string first = _linkMap.FirstCycle;
        if (first == null) return;
        _linkMap.Pick = first;
        _linkMap.Repaint();
        MapPicked();
        ShowNode(first);
    }

    private void MapLoners_Click(object sender, MouseButtonEventArgs e)
    {
        _mapLonersOpen = !_mapLonersOpen;
        MapLonersBox.Visibility = _mapLonersOpen ? Visibility.Visible : Visibility.Collapsed;
        MapLonersChevron.Data = BrasanixIcons.Of(_mapLonersOpen ? "chevron-down" : "chevron-right");
    }

    private void MapLoner_Click(object sender, MouseButtonEventArgs e)
    {
        // Each loner entry carries its parameter name in Tag. Choosing one closes the map and
        // selects it in the editor.
        if ((sender as FrameworkElement)?.Tag is not string name) return;
        CloseMap();
        Select(name);
    }

    private void Node_Clicked(string name, bool twice)
    {
        // A second click on a node leaves the map for that parameter. A first click only refreshes
        // the pick caption.
        if (twice)
        {
            CloseMap();
            Select(name);
            return;
        }
        MapPicked();
    }

    private void MapHost_Down(object sender, MouseButtonEventArgs e)
    {
        // Capturing the mouse makes the Up event arrive even when the pointer leaves MapHost
        // during a drag.
        _mapDragging = true;
        _mapMoved = false;
        _mapGrab = e.GetPosition(MapHost);
        MapHost.CaptureMouse();
        MapHost.Cursor = Cursors.SizeAll;
    }

    private void MapHost_Move(object sender, MouseEventArgs e)
    {
        if (!_mapDragging) return;
        var at = e.GetPosition(MapHost);
        double dx = at.X - _mapGrab.X;
        double dy = at.Y - _mapGrab.Y;
        // Movement over 3 px (|dx|+|dy|) marks the press as a drag. Smaller moves still pan but
        // count as a click on release.
        if (Math.Abs(dx) + Math.Abs(dy) > 3) _mapMoved = true;
        MapPan.X += dx;
        MapPan.Y += dy;
        _mapGrab = at;
    }

    private void MapHost_Up(object sender, MouseButtonEventArgs e)
    {
        if (!_mapDragging) return;
        _mapDragging = false;
        MapHost.ReleaseMouseCapture();
        MapHost.Cursor = Cursors.Arrow;
        // A press released without dragging clears the current pick, so clicking empty space
        // deselects.
        if (_mapMoved || _linkMap == null || _linkMap.Pick == null) return;
        _linkMap.Pick = null;
        _linkMap.Repaint();
        MapPicked();
    }

    private void MapHost_Wheel(object sender, MouseWheelEventArgs e)
    {
        // Each wheel notch scales by 1.15 in or out around the pointer.
        Zoom(_mapZoom * (e.Delta > 0 ? 1.15 : 1 / 1.15), e.GetPosition(MapHost));
        e.Handled = true;
    }

    private void MapZoomIn_Click(object sender, RoutedEventArgs e) => Zoom(_mapZoom * 1.2, Middle());

    private void MapZoomOut_Click(object sender, RoutedEventArgs e) => Zoom(_mapZoom / 1.2, Middle());

    private void MapFit_Click(object sender, RoutedEventArgs e) => FitMap();

    private WPoint Middle() => new WPoint(MapHost.ActualWidth / 2, MapHost.ActualHeight / 2);

    /// <summary>Масштаб вокруг точки: то, что было под ней, под ней и остаётся.</summary>
    private void Zoom(double next, WPoint at)
    {
        // The zoom is clamped to 20 %..200 %, and the world point under the pointer is kept fixed.
        // Example: pointer at (100,100), pan 0, zoom 1 → world (100,100); at 1.15 the pan becomes
        // 100−115 = −15.
        next = Math.Max(0.2, Math.Min(2, next));
        double worldX = (at.X - MapPan.X) / _mapZoom;
        double worldY = (at.Y - MapPan.Y) / _mapZoom;
        _mapZoom = next;
        MapScale.ScaleX = MapScale.ScaleY = next;
        MapPan.X = at.X - worldX * next;
        MapPan.Y = at.Y - worldY * next;
        MapZoomLabel.Text = (int)Math.Round(next * 100) + "%";
    }

    private void FitMap()
    {
        // Skipped while the map or host has no size. The fit is capped at 100 %, so small maps are
        // not enlarged. Example: host 800×600, map 1600×900 → fit 0.5, pan X 0, Y (600−450)/2 =
        // 75.
        if (_mapSize.Width < 1 || MapHost.ActualWidth < 1) return;
        double fit = Math.Min(MapHost.ActualWidth / _mapSize.Width, MapHost.ActualHeight / _mapSize.Height);
        _mapZoom = Math.Max(0.2, Math.Min(1, fit));
        MapScale.ScaleX = MapScale.ScaleY = _mapZoom;
        MapPan.X = (MapHost.ActualWidth - _mapSize.Width * _mapZoom) / 2;
        MapPan.Y = (MapHost.ActualHeight - _mapSize.Height * _mapZoom) / 2;
        MapZoomLabel.Text = (int)Math.Round(_mapZoom * 100) + "%";
    }

    private void ShowNode(string name)
    {
        // Pans so the node's centre, scaled by the current zoom, lands in the middle of the host.
        // An unknown name leaves the view as it is.
        var center = _linkMap.CenterOf(name);
        if (!center.HasValue) return;
        MapPan.X = MapHost.ActualWidth / 2 - center.Value.X * _mapZoom;
        MapPan.Y = MapHost.ActualHeight / 2 - center.Value.Y * _mapZoom;
    }

    /// <summary>
    /// Draft formula per parameter name. A missing key means "use the stored formula", while an
    /// empty value is a draft that clears the formula.
    /// </summary>
    private readonly Dictionary<string, string> _drafts = new(StringComparer.Ordinal);
    /// <summary>
    /// The order matters: the NewKind combo is filled in this order, and its SelectedIndex maps
    /// back into this array.
    /// </summary>
    private static readonly BrasanixParamKind[] NewKinds = new[]
    {
        BrasanixParamKind.Length, BrasanixParamKind.Number, BrasanixParamKind.Area,
        BrasanixParamKind.Text, BrasanixParamKind.YesNo,
    };

    private void NewParam_Click(object sender, RoutedEventArgs e) => OpenNewParam();

    /// <summary>
    /// Only parameters of the kinds that this editor can create may be copied.
    /// </summary>
    private static bool CanCopy(ParamInfo p) => p != null && Array.IndexOf(NewKinds, p.Kind) >= 0;

    private void CopyParam(string name)
    {
        var p = _snap.Find(name);
        if (!CanCopy(p)) return;
        OpenNewParam(p);
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is string name && name.Length > 0)
            CopyParam(name);
    }

    private void OpenNewParam(ParamInfo copyOf = null)
    {
        // The combos and the name are filled under _suppress, and validation runs once at the end.
        // _copyFrom tells CreateNewParam which formula to carry over.
        _suppress = true;
        _copyFrom = copyOf?.Name;

        NewKind.Items.Clear();
        foreach (var k in NewKinds) NewKind.Items.Add(FormulaFacts.KindName(k));
        // A copy starts with the source's kind. An unknown kind gives IndexOf −1, which the Max
        // turns into the first entry.
        NewKind.SelectedIndex = copyOf == null ? 0 : Math.Max(0, Array.IndexOf(NewKinds, copyOf.Kind));

        NewScope.Items.Clear();
        NewScope.Items.Add("Типа");
        NewScope.Items.Add("Экземпляра");
        // Index 1 means instance scope, matching the test in CreateNewParam.
        NewScope.SelectedIndex = copyOf is { IsInstance: true } ? 1 : 0;

        NewGroup.Items.Clear();
        foreach (var g in Groups()) NewGroup.Items.Add(g);
        // The group defaults to the source's group, or to the selected parameter's group, or to
        // the catch-all group. If it is not in the list, index 0 is used.
        var at = (copyOf ?? Selected)?.Group;
        NewGroup.SelectedIndex = Math.Max(0, NewGroup.Items.IndexOf(string.IsNullOrWhiteSpace(at) ? "Прочее" : at));

        NewName.Text = copyOf == null ? "" : FreeName(copyOf.Name);
        NewFormTitle.Text = copyOf == null ? "Новый параметр" : "Копия «" + copyOf.Name + "»";
        // The note says whether a formula will travel with the copy, judged from the source's
        // draft formula.
        var carriedOver = copyOf == null ? "" : DraftFormulaOf(copyOf.Name);
        NewFormNote.Text = string.IsNullOrWhiteSpace(carriedOver)
            ? "Появится на драфте и уйдёт в семейство вместе с формулой."
            : "Формула переносится с образца. Появится на драфте и уйдёт в семейство по «Применить».";
        _suppress = false;

        ValidateNewName();
        BtnNewParam.Visibility = Visibility.Collapsed;
        NewParamForm.Visibility = Visibility.Visible;
        NewName.Focus();
        NewName.SelectAll();
    }

    /// <summary>Имя для копии: хвостовой номер снимается, подбирается первый свободный.</summary>
    private string FreeName(string name)
    {
        // A trailing space and number are stripped and free numbers are tried from 2 up. "Width 3"
        // becomes "Width 2" if that name is free. If a name would be empty it gets a default stem.
        string stem = Regex.Replace(name ?? "", @"\s+\d+$", "").Trim();
        if (stem.Length == 0) stem = "Параметр";
        for (int n = 2; n < 1000; n++)
        {
            string candidate = stem + " " + n;
            if (_snap.Find(candidate) == null) return candidate;
        }
        // If numbers 2 to 999 are all taken, a fixed suffix is used without checking it.
        return stem + " копия";
    }

    private List<string> Groups()
    {
        // Blank groups fold into the catch-all group, and an empty family still offers that one
        // group.
        var groups = _snap.Params.Select(p => string.IsNullOrWhiteSpace(p.Group) ? "Прочее" : p.Group)
            .Distinct(StringComparer.CurrentCulture).ToList();
        if (groups.Count == 0) groups.Add("Прочее");
        return groups;
    }

    private void CloseNewParam()
    {
        // Forgetting the source here keeps a later blank creation from inheriting an old copy's
        // formula.
        _copyFrom = null;
        NewParamForm.Visibility = Visibility.Collapsed;
        BtnNewParam.Visibility = Visibility.Visible;
        BtnNewParam.Focus();
    }

    private string _copyFrom;

    private void NewCancel_Click(object sender, RoutedEventArgs e) => CloseNewParam();

    private void NewParam_Key(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            CloseNewParam();
            return;
        }
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        // Enter creates only when validation has enabled the create button, so an invalid name
        // just does nothing.
        if (BtnNewCreate.IsEnabled) CreateNewParam();
    }

    private void NewName_Changed(object sender, TextChangedEventArgs e)
    {
        if (_suppress) return;
        ValidateNewName();
    }

    private void NewKind_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_suppress) return;
        ValidateNewName();
    }

    private void ValidateNewName()
    {
        string name = (NewName.Text ?? "").Trim();
        // The hint tracks the raw text, while validation uses the trimmed name.
        NewNameHint.Visibility = NewName.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;

        string error = null;
        // A name that is taken, or that contains any character from BadNameChars, gets an error. A
        // blank name shows no error but keeps the create button disabled.
        if (name.Length > 0)
        {
            if (_snap.Find(name) != null)
                error = "Параметр с таким именем уже есть";
            else if (name.IndexOfAny(BadNameChars.ToCharArray()) >= 0)
                error = "В имени нельзя использовать знаки формул: = + * / ( ) < >";
        }
        NewError.Text = error ?? "";
        NewError.Visibility = error == null ? Visibility.Collapsed : Visibility.Visible;
        NewNameFrame.BorderBrush = Brush(error == null ? "Border2" : "SevError");
        BtnNewCreate.IsEnabled = name.Length > 0 && error == null;
    }

    private void NewCreate_Click(object sender, RoutedEventArgs e) => CreateNewParam();

    private void CreateNewParam()
    {
        string name = (NewName.Text ?? "").Trim();
        // Rechecked here because Enter and the button can arrive after the snapshot changed.
        if (name.Length == 0 || _snap.Find(name) != null) return;

        var p = new ParamInfo
        {
            Name = name,
            Group = NewGroup.SelectedItem as string ?? "Прочее",
            Kind = NewKinds[Math.Max(0, NewKind.SelectedIndex)],
            IsInstance = NewScope.SelectedIndex == 1,
            CanAssignFormula = true,
            IsNew = true,
        };
        // Length and area parameters take the family's unit labels. Other kinds get no unit.
        p.Unit = p.Kind == BrasanixParamKind.Length ? _snap.LengthLabel
               : p.Kind == BrasanixParamKind.Area ? _snap.AreaLabel
               : "";
        // The parameter joins the snapshot at once so formulas and lists can refer to it.
        // _newParams records that it still has to be created on write.
        _snap.Add(p);
        _newParams.Add(p);

        // A copy takes the source's current draft formula, so unsaved edits on the source carry
        // over. An empty one is not copied.
        string from = _copyFrom;
        if (from != null)
        {
            string formula = DraftFormulaOf(from);
            if (!string.IsNullOrWhiteSpace(formula)) _drafts[name] = formula;
        }

        CloseNewParam();
        // Filters and search are reset so the new row is not hidden, then the list is rebuilt and
        // the row selected.
        _filter = "all";
        FilterAll.IsChecked = true;
        FilterFx.IsChecked = FilterBad.IsChecked = FilterNew.IsChecked = false;
        Search.Text = "";
        BuildRows();
        Select(name);
        BrasanixLog.Write("formula: заведён параметр " + name + " · " + FormulaFacts.KindName(p.Kind) + " · "
                       + (p.IsInstance ? "экземпляра" : "типа") + (from == null ? "" : " · копия «" + from + "»"));
        // Scrolling waits for layout, since the rebuilt list has not created its containers yet.
        Dispatcher.BeginInvoke((Action)(() =>
        {
            ParamList.ScrollIntoView(ParamList.SelectedItem);
            Input.Focus();
        }), DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Each created parameter becomes a create edit with no old formula, carrying kind, scope and
    /// group for the write.
    /// </summary>
    private IEnumerable<FormulaEdit> NewParamEdits() => _newParams.Select(p => new FormulaEdit
    {
        Name = p.Name,
        Was = "",
        Now = FormulaDiagnostics.OneLine(DraftFormulaOf(p.Name)),
        Create = true,
        Kind = p.Kind,
        IsInstance = p.IsInstance,
        Group = p.Group,
    });

    /// <summary>
    /// Built-in parameters cannot be removed. Created ones are handled by DropNewParam instead.
    /// </summary>
    private static bool CanDelete(ParamInfo p) => p != null && !p.IsBuiltIn;

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is string name && name.Length > 0)
            ToggleDelete(name);
    }

    private void ToggleDelete(string name)
    {
        var p = _snap.Find(name);
        if (p == null) return;
        // For a parameter created here, delete means dropping it from the draft, because nothing
        // exists in the family yet.
        if (p.IsNew)
        {
            DropNewParam(name);
            return;
        }
        if (!CanDelete(p)) return;
        // A second delete on a marked name removes the mark.
        if (_deleted.Remove(name))
        {
            RefreshAll();
            return;
        }

        // Marking is refused while any draft formula still refers to the name. The message lists
        // up to eight of them and then the total.
        var users = FormulaDiagnostics.Dependents(name, _snap, DraftFormulaOf);
        if (users.Count > 0)
        {
            MessageBox.Show(this,
                "«" + name + "» участвует в формулах:\n\n" + string.Join("\n", users.Take(8).Select(n => "· " + n))
                + (users.Count > 8 ? "\n· …всего " + users.Count : "")
                + "\n\nRevit удалит его молча и вместе с ним сотрёт эти формулы. Сначала уберите имя оттуда.",
                "Brasanix · Формулы", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        _deleted.Add(name);
        BrasanixLog.Write("formula: помечен на удаление " + name);
        RefreshAll();
    }

    private void DropNewParam(string name)
    {
        var p = _newParams.FirstOrDefault(x => x.Name == name);
        if (p == null) return;
        // Confirmation is asked only when the created parameter already has a draft formula.
        // Cancel keeps it.
        if (!string.IsNullOrWhiteSpace(DraftFormulaOf(name))
            && MessageBox.Show(this,
                "У «" + name + "» уже написана формула, а сам параметр в семейство ещё не записан.\n\nВыбросить его с драфта?",
                "Brasanix · Формулы", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
            return;

        _newParams.Remove(p);
        _drafts.Remove(name);
        _snap.Remove(name);
        // If the dropped parameter was selected, selection moves to the first parameter left, or
        // to null in an empty family.
        if (_selName == name) _selName = _snap.Params.FirstOrDefault()?.Name;
        BuildRows();
        LoadDraftIntoInput();
        RefreshAll();
        BrasanixLog.Write("formula: заведённый параметр " + name + " выброшен с драфта");
    }

    /// <summary>
    /// Removals are sorted by name. They keep the stored formula as the old text and have an empty
    /// new one.
    /// </summary>
    private IEnumerable<FormulaEdit> DeleteEdits() => _deleted
        .OrderBy(n => n, StringComparer.CurrentCulture)
        .Select(n => new FormulaEdit { Name = n, Was = _snap.Find(n)?.Formula ?? "", Now = "", Remove = true });

    private bool DropNewParams()
    {
        // Returns false only when the user cancels, so Revert_Click keeps every edit in that case.
        if (_newParams.Count == 0) return true;

        var withFormula = _newParams.Where(p => !string.IsNullOrWhiteSpace(DraftFormulaOf(p.Name))).Select(p => p.Name).ToList();
        if (withFormula.Count > 0
            && MessageBox.Show(this,
                "Вместе с правками пропадут заведённые параметры, и у них уже написаны формулы:\n\n"
                + string.Join("\n", withFormula.Take(8).Select(n => "· " + n)) + "\n\nУдалить их с драфта?",
                "Brasanix · Формулы", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
            return false;

        // ToList takes a copy so the loop does not run over _newParams while changing related
        // state. Drafts and snapshot entries go first, then the list itself.
        foreach (var p in _newParams.ToList())
        {
            _drafts.Remove(p.Name);
            _snap.Remove(p.Name);
        }
        _newParams.Clear();
        return true;
    }

    private void RestoreNewParams()
    {
        // After a re-read, a created parameter that now exists in the family was written, so it
        // leaves the list. The rest are added back to the fresh snapshot.
        foreach (var p in _newParams.ToList())
        {
            if (_snap.Find(p.Name) != null) _newParams.Remove(p);
            else _snap.Add(p);
        }
    }

    private void Wizard_Click(object sender, RoutedEventArgs e) => OpenWizard();

    private void OpenWizard()
    {
        // Without tables size_lookup has nothing to read, so the wizard does not open.
        if (_tables.Count == 0)
        {
            Say("Таблиц выбора в семействе нет",
                "size_lookup берёт значение из таблицы выбора. Заведите её кнопкой «Таблицы» на вкладке Brasanix — и возвращайтесь.");
            return;
        }
        // Step chips are created once. The same collections stay bound to the controls across
        // openings.
        if (_steps.Count == 0)
        {
            for (int i = 0; i < StepNames.Length; i++)
                _steps.Add(new StepChip { Index = i, Name = StepNames[i] });
            WizSteps.ItemsSource = _steps;
            WizKeys.ItemsSource = _keys;
        }
        // Every opening starts from a blank wizard. Placement defaults to replace when the input
        // holds text and to insert-at-caret when it is empty.
        _step = 0;
        _wizTable = null;
        _wizColumn = string.Empty;
        _wizDefault = "0";
        WizWhere.SelectedIndex = HasFormula() ? 2 : 0;
        ShowStep();
        Wizard.Visibility = Visibility.Visible;
    }

    private void CloseWizard_Click(object sender, RoutedEventArgs e) => Wizard.Visibility = Visibility.Collapsed;

    private void WizStep_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: StepChip s })
        {
            // Jumping back is always allowed. Jumping forward only needs the current step to be
            // ready.
            if (s.Index > _step && !StepReady(_step)) return;
            _step = s.Index;
            ShowStep();
        }
    }

    private void WizBack_Click(object sender, RoutedEventArgs e)
    {
        // Back on the first step acts as cancel.
        if (_step == 0) { Wizard.Visibility = Visibility.Collapsed; return; }
        _step--;
        ShowStep();
    }

    private void WizNext_Click(object sender, RoutedEventArgs e)
    {
        if (!StepReady(_step) || _step >= StepNames.Length - 1) return;
        _step++;
        ShowStep();
    }

    /// <summary>
    /// The first three steps each need one choice: a table, a column, and at least one key with a
    /// parameter. The last two have no requirement.
    /// </summary>
    private bool StepReady(int step) => step switch
    {
        0 => _wizTable != null,
        1 => _wizColumn.Length > 0,
        2 => _keys.Any(k => k.Param.Length > 0),
        _ => true,
    };

    private void ShowStep()
    {
        for (int i = 0; i < _steps.Count; i++) _steps[i].Active = i == _step;

        // Steps 0 and 1 share the WizPick list, and each later step has its own panel.
        WizPick.Visibility = _step <= 1 ? Visibility.Visible : Visibility.Collapsed;
        WizKeys.Visibility = _step == 2 ? Visibility.Visible : Visibility.Collapsed;
        WizDefault.Visibility = _step == 3 ? Visibility.Visible : Visibility.Collapsed;
        WizDone.Visibility = _step == 4 ? Visibility.Visible : Visibility.Collapsed;

        WizBack.Content = _step == 0 ? "Отмена" : "Назад";
        WizNext.Visibility = _step < StepNames.Length - 1 ? Visibility.Visible : Visibility.Collapsed;
        WizNext.IsEnabled = StepReady(_step);
        WizInsert.Visibility = _step == StepNames.Length - 1 ? Visibility.Visible : Visibility.Collapsed;

        switch (_step)
        {
            case 0: ShowTables(); break;
            case 1: ShowColumns(); break;
            case 2: ShowKeys(); break;
            case 3: ShowDefault(); break;
            default: ShowResult(); break;
        }
        // The table preview and the edit label are refreshed on every step, because earlier
        // choices affect both.
        ShowTable();
        WizEditLabel.Text = _wizTable == null ? "Таблицы выбора…" : "Править «" + _wizTable.Name + "»";
    }

    private void ShowTables()
    {
        WizTitle.Text = "Из какой таблицы брать значение";
        WizHint.Text = "Имя таблицы — это первый аргумент size_lookup. Пишется без кавычек.";
        _wizFilling = true;
        WizPick.ItemsSource = _tables.Select(t => new AcItem { Kind = "Т", Name = t.Name, Meta = t.Meta }).ToList();
        // The selection is restored by reference. With no table chosen it is −1, so nothing is
        // selected.
        WizPick.SelectedIndex = _wizTable == null ? -1 : _tables.FindIndex(t => ReferenceEquals(t, _wizTable));
        _wizFilling = false;
    }

    private void ShowColumns()
    {
        WizTitle.Text = "Какой столбец должен вернуться";
        WizHint.Text = "Это второй аргумент, в кавычках. Ключевые столбцы сюда обычно не берут — по ним ищут, а не возвращают.";
        var columns = _wizTable == null ? new List<SizeColumn>() : _wizTable.Values.ToList();
        _wizFilling = true;
        WizPick.ItemsSource = columns.Select(c => new AcItem
        {
            Kind = "С", Name = c.Name, Meta = c.Unit.Length > 0 ? c.Unit : "без единицы",
        }).ToList();
        // The chosen column is found again by name ignoring case, or −1 when none was chosen yet.
        WizPick.SelectedIndex = columns.FindIndex(c => string.Equals(c.Name, _wizColumn, StringComparison.CurrentCultureIgnoreCase));
        _wizFilling = false;
    }

    private void WizPick_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_wizFilling) return;
        if (WizPick.SelectedItem is not AcItem picked) return;
        // Choosing a table clears the column and rebuilds the key rows for that table's columns.
        if (_step == 0)
        {
            _wizTable = _tables.FirstOrDefault(t => t.Name == picked.Name);
            _wizColumn = string.Empty;
            BuildKeys();
        }
        else if (_step == 1) _wizColumn = picked.Name;
        WizNext.IsEnabled = StepReady(_step);
        ShowTable();
        WizEditLabel.Text = _wizTable == null ? "Таблицы выбора…" : "Править «" + _wizTable.Name + "»";
    }

    private void BuildKeys()
    {
        _keys.Clear();
        if (_wizTable == null) return;
        // Candidates exclude opaque kinds and the parameter being edited, sorted by name in the
        // current culture.
        var options = _snap.Params.Where(p => !BrasanixParamKinds.IsOpaque(p.Kind) && p.Name != _selName)
            .Select(p => p.Name).OrderBy(n => n, StringComparer.CurrentCulture).ToList();
        foreach (var column in _wizTable.Values)
        {
            // Each key row is pre-filled with the parameter that has the column's name, ignoring
            // case, or left empty.
            var match = options.FirstOrDefault(n => string.Equals(n, column.Name, StringComparison.CurrentCultureIgnoreCase));
            _keys.Add(new KeyPick
            {
                Column = column.Name,
                Unit = column.Unit.Length > 0 ? column.Unit : "без единицы",
                Choices = options,
                Param = match ?? string.Empty,
            });
        }
    }

    private void ShowKeys()
    {
        WizTitle.Text = "По каким ключам искать строку";
        WizHint.Text = "Ключи идут подряд сразу за именем строки. Оставьте пустым тот, по которому искать не нужно, — но только с конца.";
    }

    private void WizKey_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_wizFilling) return;
        ShowTable();
        WizNext.IsEnabled = StepReady(_step);
    }

    private void ShowDefault()
    {
        WizTitle.Text = "Что вернуть, если строка не найдена";
        WizHint.Text = "Третий аргумент. Revit подставит его, когда по ключам ничего не совпало.";
        // Filling the box from code would otherwise overwrite _wizDefault through
        // WizDefault_Changed.
        _wizFilling = true;
        WizDefaultBox.Text = _wizDefault;
        var column = Column();
        // Suggests up to eight distinct non-blank values from the chosen column.
        WizDefaults.ItemsSource = column == null
            ? new List<string>()
            : column.Values.Select(v => (v ?? string.Empty).Trim()).Where(v => v.Length > 0).Distinct().Take(8).ToList();
        _wizFilling = false;
    }

    private void WizDefault_Changed(object sender, TextChangedEventArgs e)
    {
        if (_wizFilling) return;
        _wizDefault = (WizDefaultBox.Text ?? string.Empty).Trim();
    }

    private void WizDefaultPick_Click(object sender, RoutedEventArgs e)
    {
        // The value to use is the text of the clicked button.
        if ((sender as Button)?.Content is not string value) return;
        _wizDefault = value;
        WizDefaultBox.Text = value;
    }

    private void ShowResult()
    {
        WizTitle.Text = "Что получится";
        WizHint.Text = "Проверьте формулу и выберите, куда её вставить.";
        WizFormula.Text = Formula();
        UpdateWhere();
    }

    private string Formula()
    {
        // Example: table T, column W, default 0, keys A and B give size_lookup(T, "W", 0, A, B).
        // Keys go in as bare names and the column in quotes.
        if (_wizTable == null || _wizColumn.Length == 0) return string.Empty;
        var used = UsedKeys().Select(k => k.Param).ToList();
        var keys = used.Count > 0 ? ", " + string.Join(", ", used) : string.Empty;
        // An empty default is written as 0.
        return "size_lookup(" + _wizTable.Name + ", \"" + _wizColumn + "\", "
               + (_wizDefault.Length > 0 ? _wizDefault : "0") + keys + ")";
    }

    /// <summary>
    /// Keys count only up to the first empty one: with picks [A, empty, C] only A is used.
    /// </summary>
    private List<KeyPick> UsedKeys() => _keys.TakeWhile(k => k.Param.Length > 0).ToList();

    /// <summary>Столбец текущей таблицы по имени — для обводки в образце и подсказок по умолчанию.</summary>
    private SizeColumn Column()
    {
        // Returns null until both a table and a matching column name exist.
        var table = _wizTable;
        return table?.Values.FirstOrDefault(c => string.Equals(c.Name, _wizColumn, StringComparison.CurrentCultureIgnoreCase));
    }

    private void WizWhere_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_wizFilling) return;
        UpdateWhere();
    }

    private void UpdateWhere()
    {
        // Appending is blocked when the input already has text that does not end in an operator,
        // bracket or comma, because the result would not read as one expression.
        var clash = WizWhere.SelectedIndex == 1 && HasFormula() && !EndsWithOperator();
        WizClash.Visibility = clash ? Visibility.Visible : Visibility.Collapsed;
        WizInsert.IsEnabled = !clash && Formula().Length > 0;
        WizFoot.Text = Formula().Length > 0
            ? "Формула собрана — " + (UsedKeys().Count == 1 ? "один ключ" : "ключей " + UsedKeys().Count)
            : "Выберите таблицу и столбец";
    }

    private bool HasFormula() => (Input.Text ?? string.Empty).Trim().Length > 0;

    private bool EndsWithOperator()
    {
        var text = (Input.Text ?? string.Empty).TrimEnd();
        // An empty input counts as ending with an operator, so appending to it is allowed.
        if (text.Length == 0) return true;
        char last = text[text.Length - 1];
        return "+-*/(,<>=^".IndexOf(last) >= 0;
    }

    private void WizReplace_Click(object sender, RoutedEventArgs e)
    {
        // Switches placement to replace, which clears the clash warning.
        WizWhere.SelectedIndex = 2;
        UpdateWhere();
    }

    private void WizInsert_Click(object sender, RoutedEventArgs e)
    {
        string body = Formula();
        if (body.Length == 0) return;
        string text = Input.Text ?? string.Empty;
        // Placement 1 appends after a space, 2 replaces the whole text, and any other value
        // inserts at the caret clamped to the text length.
        switch (WizWhere.SelectedIndex)
        {
            case 1: Input.Text = text.TrimEnd() + " " + body; break;
            case 2: Input.Text = body; break;
            default:
                int at = Math.Max(0, Math.Min(Input.CaretIndex, text.Length));
                Input.Text = text.Substring(0, at) + body + text.Substring(at);
                break;
        }
        Wizard.Visibility = Visibility.Collapsed;
        Input.Focus();
    }

    private void ShowTable()
    {
        if (_wizTable == null)
        {
            WizHead.ItemsSource = null;
            WizRows.ItemsSource = null;
            WizNoTable.Visibility = Visibility.Visible;
            WizTableName.Text = "Таблица не выбрана";
            WizTableMeta.Text = string.Empty;
            Banner("info", "Выберите таблицу", "Слева — все таблицы выбора этого семейства.");
            return;
        }

        WizNoTable.Visibility = Visibility.Collapsed;
        WizTableName.Text = _wizTable.Name;
        WizTableMeta.Text = _wizTable.Meta;

        // Index 0 of Columns is never marked: columns 1..n are marked as keys for n used keys, and
        // the value column is marked by name.
        var used = UsedKeys();
        var columns = _wizTable.Columns;
        WizHead.ItemsSource = columns.Select((c, i) => new PreviewCell
        {
            Text = c.Name,
            IsKey = i > 0 && i <= used.Count,
            IsValue = i > 0 && string.Equals(c.Name, _wizColumn, StringComparison.CurrentCultureIgnoreCase),
        }).ToList();

        // The matching row is highlighted, and Explain turns the match or miss into the banner.
        int hit = FindRow(used);
        WizRows.ItemsSource = Enumerable.Range(0, _wizTable.Rows).Select(r => new PreviewRow
        {
            Number = (r + 1).ToString(CultureInfo.CurrentCulture),
            Hit = r == hit,
            Cells = columns.Select((c, i) => new PreviewCell
            {
                Text = c.Values.ElementAtOrDefault(r) ?? string.Empty,
                IsKey = i > 0 && i <= used.Count,
                IsValue = i > 0 && string.Equals(c.Name, _wizColumn, StringComparison.CurrentCultureIgnoreCase),
            }).ToList(),
        }).ToList();

        Explain(used, hit);
    }

    /// <summary>Строка, где каждый выбранный ключ совпал со своим столбцом. Сравнение — числом, с запасом на погрешность.</summary>
    private int FindRow(List<KeyPick> used)
    {
        // Key k is compared with column k of Values in each row, and the first row where every
        // used key matches wins. No used keys gives −1.
        if (_wizTable == null || used.Count == 0) return -1;
        var keys = _wizTable.Values.ToList();
        for (int r = 0; r < _wizTable.Rows; r++)
        {
            bool ok = true;
            for (int k = 0; k < used.Count && ok; k++)
            {
                if (k >= keys.Count) { ok = false; break; }
                ok = SameNumber(keys[k].Values.ElementAtOrDefault(r), DisplayedNumber(used[k].Param));
            }
            if (ok) return r;
        }
        return -1;
    }

    /// <summary>Текущее значение параметра из семейства — то, на чём Revit будет искать. Берётся отображением,
    /// чтобы совпало с тем, что показано в карточке; нечисловое — null, по нему в таблице не сравнивают.</summary>
    private double? DisplayedNumber(string param)
    {
        // Reads the value as displayed for the current type. Example: "1 200,5 mm" keeps
        // 1,2,0,0,',',5 and parses as 1200.5. Anything that does not parse gives null.
        var p = _snap.Find(param);
        if (p == null) return null;
        string raw = _engine.Display(p, _typeIndex) ?? string.Empty;
        var digits = new string(raw.Where(c => char.IsDigit(c) || c == '.' || c == ',' || c == '-').ToArray())
            .Replace(',', '.');
        return double.TryParse(digits, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : (double?)null;
    }

    private static bool SameNumber(string cell, double? key)
    {
        // A null key never matches. Cells are parsed with ',' read as '.', and numbers within 1e−6
        // count as equal.
        if (!key.HasValue) return false;
        return double.TryParse((cell ?? string.Empty).Trim().Replace(',', '.'), NumberStyles.Float,
                   CultureInfo.InvariantCulture, out double v) && Math.Abs(v - key.Value) < 1e-6;
    }

    private void Explain(List<KeyPick> used, int hit)
    {
        // With no key chosen the banner names the first empty key column. Without a match it warns
        // that the default will be returned.
        var first = _keys.FirstOrDefault(k => k.Param.Length == 0);
        if (used.Count == 0)
        {
            Banner("warn", "Ключ «" + (first?.Column ?? "первый") + "» не задан",
                "Пока не выбран ни один параметр-ключ, искать строку нечем.");
            return;
        }
        if (hit < 0)
        {
            Banner("error", "Ни одна строка не подходит",
                "При текущих значениях параметров Revit не найдёт строку и вернёт значение по умолчанию — "
                + (_wizDefault.Length > 0 ? _wizDefault : "0") + ".");
            return;
        }
        // On a match the banner shows the returned cell with its unit, or asks for a column if
        // none is chosen.
        var column = Column();
        var value = column?.Values.ElementAtOrDefault(hit);
        Banner("ok", "Совпала строка " + (hit + 1),
            column == null
                ? "Осталось выбрать столбец, который должен вернуться."
                : "Вернётся «" + column.Name + "» = " + (string.IsNullOrWhiteSpace(value) ? "пусто" : value.Trim())
                  + (column.Unit.Length > 0 ? " " + column.Unit : string.Empty) + ".");
    }

    private void Banner(string kind, string title, string text)
    {
        // The kind picks matching brush keys and icon. An unknown kind falls back to the info
        // look.
        string bg  = kind == "ok" ? "OkTint" : kind == "warn" ? "WarnTint" : kind == "error" ? "ErrTint" : "InfoTint";
        string ln  = kind == "ok" ? "OkLine" : kind == "warn" ? "WarnLine" : kind == "error" ? "ErrLine" : "Border1";
        string sev = kind == "ok" ? "SevOk" : kind == "warn" ? "SevWarn" : kind == "error" ? "SevError" : "SevInfo";
        string ico = kind == "ok" ? "circle-check" : kind == "warn" ? "triangle-alert" : kind == "error" ? "octagon-alert" : "info";
        WizBanner.Background = Brush(bg);
        WizBanner.BorderBrush = Brush(ln);
        WizBannerIcon.Stroke = Brush(sev);
        WizBannerIcon.Data = BrasanixIcons.Of(ico);
        WizBannerTitle.Foreground = Brush(sev);
        WizBannerTitle.Text = title;
        WizBannerText.Text = text;
    }

    private void WizEdit_Click(object sender, RoutedEventArgs e)
    {
        string open = _wizTable?.Name ?? string.Empty;
        // The table editor is reached through the bridge under a command name, and is checked for
        // before the wizard closes.
        if (!BrasanixBridge.Has("lookup.open"))
        {
            Say("Редактор таблиц не загружен", "Модуль таблиц выбора не нашёлся среди загруженных. Откройте его кнопкой «Таблицы» на вкладке Brasanix.");
            return;
        }
        Wizard.Visibility = Visibility.Collapsed;
        // A failing call is logged and reported, but the tables are still read again below.
        try { BrasanixBridge.Call("lookup.open", _doc, open); }
        catch (Exception ex) { BrasanixLog.Write("formula: переход в таблицы не удался — " + ex); Say("Не удалось открыть таблицы", ex.Message); }
        // Both engines get the new list so draft and stored values use the same tables, and the
        // window is recomputed.
        ReadTables();
        _engine.Tables = _tables;
        _orig.Tables = _tables;
        RefreshAll();
    }

    private void Say(string title, string text)
        => MessageBox.Show(this, text, "Brasanix · " + title, MessageBoxButton.OK, MessageBoxImage.Information);

    /// <summary>
    /// Characters rejected in new parameter names by ValidateNewName.
    /// </summary>
    private const string BadNameChars = "=+-*/()<>[]{}\",;:";
    private string _search = "";
    private string _filter = "all";
    private bool _paletteOpen = true;          /* лента функций: видна сразу, сворачивается по свистку */
    private int _step;
    private SizeTable _wizTable;
    /// <summary>
    /// Rows bound through _view. BuildRows replaces them and RefreshAll updates them in place.
    /// </summary>
    private readonly ObservableCollection<ParamRow> _rows = new();
    /// <summary>
    /// One group object per title, kept across rebuilds so a group's collapsed state survives
    /// BuildRows.
    /// </summary>
    private readonly Dictionary<string, ParamGroup> _sects = new(StringComparer.CurrentCulture);
    /// <summary>
    /// Diagnostic from the last RefreshSelection. Caret and hover repaints reuse it instead of
    /// checking again.
    /// </summary>
    private Diag _lastDiag;
    private static readonly string[] StepNames = { "Из какой таблицы", "Какой столбец", "По каким ключам", "Если не найдено", "Что получится" };
    /// <summary>
    /// Wave for the error underline, six units wide and frozen so every squiggle brush can share
    /// it.
    /// </summary>
    private static readonly Geometry Wave = Freeze(Geometry.Parse("M0,3 L1.5,0.6 3,3 4.5,0.6 6,3"));

    public FormulaWindow(Document doc, string selectParam = null)
    {
        _doc = doc;
        InitializeComponent();
        // The input's inner scroll event is handled so the overlay can follow vertical scrolling.
        Input.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler(Input_Scrolled));
        // Alignment waits for layout after loading, when character rectangles can be measured.
        Loaded += (s, e) => Dispatcher.BeginInvoke((Action)AlignOverlay, DispatcherPriority.Loaded);

        // The list view groups rows by section and filters them through RowVisible.
        _view = CollectionViewSource.GetDefaultView(_rows);
        _view.GroupDescriptions.Add(new PropertyGroupDescription("Sect"));
        _view.Filter = RowVisible;
        ParamList.ItemsSource = _view;

        // Reload fills snapshot, engines and rows. The chrome setup after it relies on that state.
        Reload(selectParam);
        ApplyDeckState();
        UpdateSearchChrome();
        ResetPaletteHint();

        BrasanixTheme.Changed += Theme_Changed;
        // The theme subscription is removed when the window closes.
        Closed += (s, e) => BrasanixTheme.Changed -= Theme_Changed;
        // Тему регистрирует открывший окно уже после конструктора — цвета из кода перекрашиваются при показе.
        Loaded += Theme_Changed;
    }

    private void Theme_Changed(object sender, EventArgs e)
    {
        // Nothing to recolour before the first Reload.
        if (_snap == null) return;
        RefreshAll();
        ResetPaletteHint();
        RepaintMap();
    }

    private void Reload(string selectParam = null)
    {
        _snap = FamilySnapshot.Read(_doc);
        // New parameters must be back in the snapshot before the engines are built, or draft
        // formulas naming them would not resolve.
        RestoreNewParams();          /* заведённое сохранилось в этом сеансе — возвращаем до вычислений */
        ReadTables();
        _engine = new FormulaEngine(_snap, DraftFormulaOf) { Tables = _tables };
        // This engine ignores drafts and evaluates the stored formulas only.
        _orig = new FormulaEngine(_snap, n => _snap.Find(n)?.Formula ?? "") { Tables = _tables };
        Title = "Brasanix · Формулы семейства · " + _snap.FamilyName;

        // The type index is kept across reloads unless the type count shrank below it.
        if (_typeIndex >= _snap.Types.Count) _typeIndex = 0;

        BuildTypeChips();
        BuildPalette();
        BuildRows();
        // The requested name wins. If it does not exist, selection falls back to the first
        // parameter with a formula, then to the first parameter.
        _selName = selectParam ?? _selName;
        if (_snap.Find(_selName) == null)
            _selName = _snap.Params.FirstOrDefault(p => !string.IsNullOrEmpty(p.Formula))?.Name
                       ?? _snap.Params.FirstOrDefault()?.Name;

        LoadDraftIntoInput();
        RefreshAll();
    }

    /// <summary>
    /// A draft is used when present, even an empty one. Otherwise the stored formula, or empty for
    /// unknown names.
    /// </summary>
    private string DraftFormulaOf(string name)
        => _drafts.TryGetValue(name, out string d) ? (d ?? "") : _snap.Find(name)?.Formula ?? "";

    private ParamInfo Selected => _snap?.Find(_selName);

    private void BuildTypeChips()
    {
        // Filling the chips under _suppress keeps TypeOn_Changed from recomputing on each added
        // item.
        _suppress = true;
        TypeChips.Items.Clear();
        foreach (var t in _snap.Types)
            TypeChips.Items.Add(t.Name);
        if (TypeChips.Items.Count > 0)
            TypeChips.SelectedIndex = Math.Max(0, Math.Min(_typeIndex, TypeChips.Items.Count - 1));
        _suppress = false;
    }

    private void TypeOn_Changed(object sender, SelectionChangedEventArgs e)
    {
        // A −1 selection while the chips are being cleared is ignored.
        if (_suppress || TypeChips.SelectedIndex < 0) return;
        _typeIndex = TypeChips.SelectedIndex;
        RefreshAll();
    }

    private void BuildPalette()
    {
        var groups = new List<PaletteGroup>();
        foreach (var group in FormulaFacts.Groups)
        {
            var items = FormulaFacts.Palette.Where(f => f.Group == group)
                .Select(f => new PaletteItem { Label = f.Signature, Hint = f.Hint, Insert = f.Insert }).ToList();
            if (items.Count == 0) continue;

            // The wizard entry is added only to the size-table group, and only when that group has
            // palette items.
            if (group == "Таблицы выбора")
                items.Add(new PaletteItem
                {
                    Label = "Собрать формулу…",
                    Hint = "Отдельное окно: выбор таблицы, столбца и ключей по шагам",
                    Insert = WizardTag,
                    IsWizard = true,
                });

            groups.Add(new PaletteGroup { Name = group, Items = items });
        }
        Palette.ItemsSource = groups;
    }

    private void BuildRows()
    {
        // Rows are recreated from the snapshot. Marks and values stay empty until RefreshAll fills
        // them.
        _rows.Clear();
        foreach (var p in _snap.Params)
            _rows.Add(new ParamRow
            {
                Name = p.Name,
                Sect = SectOf(GroupTitle(p)),
                CanCopy = CanCopy(p),
                CanDelete = CanDelete(p) || p.IsNew,
                Tip = Tip(p),
            });
    }

    private static string GroupTitle(ParamInfo p) => string.IsNullOrWhiteSpace(p.Group) ? "Прочее" : p.Group;

    private ParamGroup SectOf(string title)
    {
        // Lookup or create, so all rows with the same group title share one group object.
        if (_sects.TryGetValue(title, out var g)) return g;
        g = new ParamGroup { Title = title };
        _sects[title] = g;
        return g;
    }

    /// <summary>Пока идёт фильтр или поиск, группы раскрываются целиком — иначе найденное прячется в свёрнутой.</summary>
    private void SyncGroupCollapse()
    {
        if (_search.Length > 0 || _filter != "all")
        {
            // The user's collapsed groups are saved only on entering a filtered state. Typing more
            // search text does not overwrite the saved set.
            if (_collapsedBeforePick == null)
                _collapsedBeforePick = _sects.Values.Where(g => g.Collapsed).Select(g => g.Title).ToList();
            foreach (var g in _sects.Values) g.Collapsed = false;
            return;
        }
        // Without a saved set there is nothing to restore. After restoring, the set is cleared.
        if (_collapsedBeforePick == null) return;
        foreach (var g in _sects.Values) g.Collapsed = _collapsedBeforePick.Contains(g.Title);
        _collapsedBeforePick = null;
    }

    /// <summary>
    /// Tooltip: name, kind and scope, flags, then the draft formula if any.
    /// </summary>
    private string Tip(ParamInfo p)
    {
        var lines = new List<string>
        {
            FormulaFacts.KindName(p.Kind),
            p.IsInstance ? "экземпляр" : "тип",
        };
        if (p.IsShared) lines.Add("общий");
        if (p.IsNew) lines.Add("заведён, в семейство ещё не записан");
        if (!p.CanAssignFormula) lines.Add("формулу не принимает");

        string tip = p.Name + "\n" + string.Join(" · ", lines);
        string formula = DraftFormulaOf(p.Name);
        if (!string.IsNullOrEmpty(formula)) tip += "\n" + formula;
        return tip;
    }

    private void RefreshAll()
    {
        if (_snap == null) return;
        // Both engines forget their state, so values are recomputed from the current drafts and
        // type.
        _engine.Forget();
        _orig.Forget();
        var watch = Stopwatch.StartNew();

        var diagCache = new Dictionary<string, Diag>(StringComparer.Ordinal);
        // Diagnostics are cached per refresh, since a bad row needs one both for the count and for
        // its reason text.
        Func<ParamInfo, Diag> diagOf = p =>
        {
            if (diagCache.TryGetValue(p.Name, out var cached)) return cached;
            string formula = DraftFormulaOf(p.Name);
            var diag = !string.IsNullOrWhiteSpace(formula)
                ? FormulaDiagnostics.Check(p, formula, _engine, _typeIndex)
                : new Diag { Kind = DiagKind.Plain };
            diagCache[p.Name] = diag;
            return diag;
        };

        int bad = 0, withFormula = 0, pending = 0;
        bool marksChanged = false;
        foreach (var row in _rows)
        {
            var p = _snap.Find(row.Name);
            if (p == null) continue;

            bool hasFormula = !string.IsNullOrWhiteSpace(DraftFormulaOf(p.Name));
            bool deleted = _deleted.Contains(p.Name);
            bool isPending = Pending(p.Name);
            bool isBad = hasFormula && !deleted && diagOf(p).Kind == DiagKind.Error;
            if (isBad) bad++;
            if (hasFormula) withFormula++;
            if (isPending) pending++;

            // Mark priority: removal, then error, then pending change, then having a formula.
            string mark = deleted ? "−" : isBad ? "!" : isPending ? "●" : hasFormula ? "fx" : "";
            // Only a change in marks requires refreshing the view, because RowVisible filters on
            // them. Value-only updates skip that cost.
            if (row.IsDeleted != deleted || row.Mark != mark) marksChanged = true;
            row.IsDeleted = deleted;
            row.Mark = mark;
            row.MarkBrush = Brush(deleted || isBad ? "SevError" : isPending ? "SevWarn" : "Text3");
            // A created parameter without a formula shows a dash instead of an evaluated value.
            row.Value = isBad ? "ошибка" : p.IsNew && !hasFormula ? "—" : _engine.Display(p, _typeIndex);
            row.ValueBrush = Brush(isBad ? "SevError" : "Text3");
            row.Why = isBad ? diagOf(p).Title : "";
            row.RowBrush = isBad ? Brush("ErrRow") : Brushes.Transparent;
            row.Tip = Tip(p);
        }

        ParamCount.Text = _rows.Count.ToString(CultureInfo.CurrentCulture);
        FilterAllCount.Text = _rows.Count.ToString(CultureInfo.CurrentCulture);
        FilterFxCount.Text = withFormula.ToString(CultureInfo.CurrentCulture);
        FilterBadCount.Text = bad.ToString(CultureInfo.CurrentCulture);
        FilterNewCount.Text = pending.ToString(CultureInfo.CurrentCulture);

        RefreshSelection();
        RefreshDirty();
        if (marksChanged) _view.Refresh();

        // Refreshes slower than 150 ms are logged with parameter and type counts.
        if (watch.ElapsedMilliseconds > 150)
            BrasanixLog.Write("formula: пересчёт окна " + watch.ElapsedMilliseconds + " мс — параметров " + _rows.Count
                           + ", типов " + _snap.Types.Count);
    }

    /// <summary>Полный пересчёт не на каждое нажатие: 180 мс после последней правки.</summary>
    private void DeferRefreshAll()
    {
        // The timer is created lazily and stopped on close. Each call restarts it, so keystrokes
        // at 0, 100 and 250 ms give a single refresh at 430 ms.
        if (_defer == null)
        {
            _defer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(180) };
            _defer.Tick += (s, e) =>
            {
                _defer.Stop();
                RefreshAll();
            };
            Closed += (s, e) => _defer.Stop();
        }
        _defer.Stop();
        _defer.Start();
    }

    private void RefreshSelection()
    {
        var p = Selected;
        if (p == null) return;

        // Selecting the row from code is guarded so ParamList_Changed does not call Select again.
        _suppress = true;
        var row = _rows.FirstOrDefault(r => r.Name == p.Name);
        if (row != null && !ReferenceEquals(ParamList.SelectedItem, row)) ParamList.SelectedItem = row;
        _suppress = false;

        SelName.Text = p.Name;
        var meta = new List<string> { FormulaFacts.KindName(p.Kind) };
        // The unit label follows the kind for length, angle and area only.
        if (p.Kind == BrasanixParamKind.Length) meta[0] += ", " + _snap.LengthLabel;
        else if (p.Kind == BrasanixParamKind.Angle) meta[0] += ", " + _snap.AngleLabel;
        else if (p.Kind == BrasanixParamKind.Area) meta[0] += ", " + _snap.AreaLabel;
        meta.Add(p.IsInstance ? "Параметр экземпляра" : "Параметр типа");
        if (p.IsShared) meta.Add("общий");
        if (p.IsNew) meta.Add("заведён здесь, в семейство ещё не записан");
        if (!string.IsNullOrWhiteSpace(p.Group)) meta.Add("Группа «" + p.Group + "»");
        SelMeta.Text = string.Join(" · ", meta);

        var down = FormulaDiagnostics.Dependents(p.Name, _snap, DraftFormulaOf);
        string draft = DraftFormulaOf(p.Name);
        // The diagnostic is shown, kept in _lastDiag for later overlay repaints, and used to paint
        // the overlay right away.
        var diag = FormulaDiagnostics.Check(p, draft ?? "", _engine, _typeIndex);
        ShowDiag(diag);
        _lastDiag = diag;
        PaintOverlay(diag);

        OneLine.Text = string.IsNullOrWhiteSpace(draft) ? "—" : FormulaDiagnostics.OneLine(draft);
        InputFrame.BorderBrush = Brush(diag.Kind == DiagKind.Error ? "ErrLine" : "Border2");

        string was = _snap.Find(p.Name)?.Formula ?? "";
        // The old formula row appears only when the selected parameter counts as dirty.
        WasRow.Visibility = IsDirty(p.Name) ? Visibility.Visible : Visibility.Collapsed;
        WasLine.Text = string.IsNullOrWhiteSpace(was) ? "формулы не было" : FormulaDiagnostics.OneLine(was);

        string value;
        // A failing evaluation shows a dash instead of stopping the refresh.
        try { value = _engine.Display(p, _typeIndex); }
        catch { value = "—"; }
        ResultText.Text = value;
        ResultText.Foreground = Brush(diag.Kind == DiagKind.Error ? "SevError" : "Text1");

        BuildTypeTable(p);
        BuildLinks(p, down);
    }

    private void ShowDiag(Diag d)
    {
        // Exactly one of the three boxes is visible, chosen by the diagnostic kind.
        ErrBox.Visibility = d.Kind == DiagKind.Error ? Visibility.Visible : Visibility.Collapsed;
        OkBox.Visibility = d.Kind == DiagKind.Ok ? Visibility.Visible : Visibility.Collapsed;
        PlainBox.Visibility = d.Kind == DiagKind.Plain ? Visibility.Visible : Visibility.Collapsed;

        if (d.Kind == DiagKind.Error)
        {
            ErrTitle.Text = d.Title;
            ErrText.Text = d.Text;
            ErrRevit.Text = string.IsNullOrEmpty(d.Revit) ? "" : "Revit скажет: " + d.Revit;
            BtnFix.Visibility = string.IsNullOrEmpty(d.FixLabel) ? Visibility.Collapsed : Visibility.Visible;
            BtnFix.Content = d.FixLabel;
            // The suggested replacement text is kept in the button's Tag for Fix_Click.
            BtnFix.Tag = d.FixText;
            return;
        }
        if (d.Kind == DiagKind.Ok)
        {
            OkText.Text = d.Text;
            OkUnits.Text = d.Units;
            return;
        }
        PlainText.Text = d.Text;
    }

    private void BuildTypeTable(ParamInfo p)
    {
        var rows = new List<TypeRow>();
        // Each type is evaluated with both engines, and failures become the error text.
        for (int i = 0; i < _snap.Types.Count; i++)
        {
            string now;
            try { now = _engine.Display(p, i); }
            catch { now = "ошибка"; }
            string was;
            try { was = _orig.Display(p, i); }
            catch { was = "ошибка"; }

            // A dash or the error text counts as broken. A broken value is never shown as changed.
            bool broken = now == "—" || now == "ошибка";
            bool changed = !broken && now != was;
            rows.Add(new TypeRow
            {
                Name = _snap.Types[i].Name,
                Next = changed ? Arrow(was, now) + now : now,
                Prev = changed ? was : "без правки",
                NextBrush = Brush(broken ? "SevError" : changed ? "Accent" : "Text1"),
                NameBrush = Brush(i == _typeIndex ? "Accent" : "Text1"),
                RowBrush = i == _typeIndex ? Brush("AccentTint") : Brushes.Transparent,
            });
        }
        TypeRows.ItemsSource = rows;
    }

    private static string Arrow(string was, string now)
    {
        // An arrow is shown only when both texts parse as numbers and differ.
        if (!Number(was, out double before) || !Number(now, out double after)) return "";
        if (after > before) return "↑ ";
        if (after < before) return "↓ ";
        return "";
    }

    private static bool Number(string text, out double value)
        => double.TryParse(new string((text ?? "").Where(c => char.IsDigit(c) || c == ',' || c == '.' || c == '-').ToArray())
                .Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value);

    private void TypeRow_Click(object sender, MouseButtonEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not string name) return;
        int index = _snap.Types.FindIndex(t => t.Name == name);
        // Clicking the type already shown does nothing.
        if (index < 0 || index == _typeIndex) return;
        _typeIndex = index;
        // The chip is moved under _suppress so TypeOn_Changed does not recompute a second time.
        _suppress = true;
        TypeChips.SelectedIndex = index;
        _suppress = false;
        RefreshAll();
    }

    private string Meta(ParamInfo p)
    {
        // Only length and angle get a unit label here. The value shown is the draft value for the
        // current type.
        string unit = p.Kind == BrasanixParamKind.Length ? " · " + _snap.LengthLabel
                    : p.Kind == BrasanixParamKind.Angle ? " · " + _snap.AngleLabel
                    : "";
        return FormulaFacts.KindName(p.Kind) + unit + " · " + _engine.Display(p, _typeIndex);
    }

    private void BuildLinks(ParamInfo p, List<string> down)
    {
        // The upward list holds the names the draft formula refers to, and the downward list holds
        // the parameters whose formulas use this one.
        var up = FormulaLexer.Refs(DraftFormulaOf(p.Name), _snap);
        var cycle = FormulaDiagnostics.CyclePath(p.Name, _snap, DraftFormulaOf);
        CycleBox.Visibility = cycle != null ? Visibility.Visible : Visibility.Collapsed;
        if (cycle != null) CycleText.Text = string.Join(" → ", cycle);

        DownCap.Text = p.Name;
        DownHead.Text = "Сломается при правке: " + down.Count;
        // The remainder counts indirect dependents: the transitive chain minus the direct ones.
        int rest = Chain(p.Name).Count - down.Count;
        ChainRest.Text = rest > 0 ? "дальше по цепочке: " + rest : "";
        DownList.ItemsSource = down.Select(n => new DownItem
        {
            Name = n,
            Formula = FormulaDiagnostics.OneLine(DraftFormulaOf(n)),
        }).ToList();
        DownEmpty.Visibility = down.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        DrawGraph(p.Name, up, down);
    }

    /// <summary>Все, кто зависит от параметра — напрямую и через других.</summary>
    private HashSet<string> Chain(string name)
    {
        // Breadth-first over dependents. The seen set stops cycles from looping, and the start
        // name is never counted as its own dependent.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var queue = new Queue<string>();
        queue.Enqueue(name);
        while (queue.Count > 0)
        {
            foreach (var d in FormulaDiagnostics.Dependents(queue.Dequeue(), _snap, DraftFormulaOf))
            {
                if (d != name && seen.Add(d)) queue.Enqueue(d);
            }
        }
        return seen;
    }

    private void Graph_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Height changes do not affect the layout, so only width changes redraw.
        if (!e.WidthChanged || _snap == null) return;
        var p = Selected;
        if (p == null) return;
        DrawGraph(p.Name, FormulaLexer.Refs(DraftFormulaOf(p.Name), _snap),
            FormulaDiagnostics.Dependents(p.Name, _snap, DraftFormulaOf));
    }

    private void DrawGraph(string self, List<string> up, List<string> down)
    {
        Graph.Children.Clear();
        // Before layout the canvas width is ignored (≤ 60) and 330 is used. Then chip = min(124,
        // (330−44)/3) ≈ 95.3.
        double width = Graph.ActualWidth > 60 ? Graph.ActualWidth : 330;
        double mid = width / 2;
        var top = up.Take(3).ToList();
        var bottom = down.Take(3).ToList();
        double chip = Math.Min(124, (width - 28 - 16) / 3);
        // One chip is centred. Otherwise chips spread between 14 px margins: with three at width
        // 330 they sit at about 61.7, 165 and 268.3.
        Func<int, int, double> xOf = (count, index) =>
            count == 1 ? mid : 14 + chip / 2 + index * ((width - 28 - chip) / (count - 1));

        // Up to three chips per side are drawn. Edges run from the chip bottom (7+26 = 33) to the
        // self chip top at 62, and from its bottom (88) to the lower chips at 117.
        for (int i = 0; i < top.Count; i++)
        {
            double x = xOf(top.Count, i);
            AddEdge(x, 33, mid, 62);
            AddNode(top[i], x - chip / 2, 7, chip, 26, false);
        }
        AddNode(self, mid - chip / 2, 62, chip, 26, true);
        for (int i = 0; i < bottom.Count; i++)
        {
            double x = xOf(bottom.Count, i);
            AddEdge(mid, 88, x, 117);
            AddNode(bottom[i], x - chip / 2, 117, chip, 26, false);
        }

        // An empty side gets a centred placeholder line instead of chips.
        if (top.Count == 0) AddGhost("ничего не использует", width, 13);
        if (bottom.Count == 0) AddGhost("никто не ссылается", width, 123);
    }

    private void AddGhost(string text, double width, double y)
    {
        var ghost = new TextBlock
        {
            Text = text,
            Width = width,
            TextAlignment = TextAlignment.Center,
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 11,
            Foreground = Brush("Text4"),
        };
        Canvas.SetLeft(ghost, 0);
        Canvas.SetTop(ghost, y);
        Graph.Children.Add(ghost);
    }

    private void AddEdge(double x1, double y1, double x2, double y2)
    {
        Graph.Children.Add(new Line
        {
            X1 = x1, Y1 = y1, X2 = x2, Y2 = y2,
            Stroke = Brush("Dot"),
            StrokeThickness = 1,
        });
    }

    private void AddNode(string name, double x, double y, double w, double h, bool self)
    {
        // Names are cut to 14 characters plus an ellipsis, and the full name goes in the tooltip.
        var label = new TextBlock
        {
            Text = Shorten(name, 15),
            FontFamily = new FontFamily("Cascadia Mono, Consolas"),
            FontSize = 11,
            Foreground = Brush(self ? "Accent" : "Text1"),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        var node = new Border
        {
            Width = w,
            Height = h,
            Background = Brush(self ? "AccentTint" : "Surface"),
            BorderBrush = Brush(self ? "AccentSoft" : "Border2"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(6, 0, 6, 0),
            ToolTip = name,
            Child = label,
            Cursor = self ? Cursors.Arrow : Cursors.Hand,
        };
        // Only neighbour chips are clickable. Clicking one selects that parameter.
        if (!self) node.MouseLeftButtonUp += (s, e) => Select(name);
        Canvas.SetLeft(node, x);
        Canvas.SetTop(node, y);
        Graph.Children.Add(node);
    }

    private void LoadDraftIntoInput()
    {
        // Loading under _suppress keeps Input_Changed from storing the loaded text as a new draft.
        // The caret goes to the end.
        _suppress = true;
        Input.Text = DraftFormulaOf(_selName ?? "");
        Input.CaretIndex = Input.Text.Length;
        _suppress = false;
    }

    /// <summary>Подсветка поверх поля ввода: токены по цветам, парная скобка, параметр под курсором или мышью,
    /// место ошибки — волнистой линией.</summary>
    private void PaintOverlay(Diag diag)
    {
        Overlay.Inlines.Clear();
        string text = Input.Text ?? "";
        // An empty input has nothing to overlay.
        if (text.Length == 0) return;

        Brush param = Brush("SynParam");
        Brush func = Brush("SynFunc");
        Brush num = Brush("SynNum");
        Brush unit = Brush("SynUnit");
        Brush str = Brush("SynText");
        Brush plain = Brush("Text1");
        Brush op = Brush("Text2");
        Brush error = Brush("SevError");
        Brush errorTint = Brush("ErrTint");
        Brush accentTint = Brush("AccentTint");

        int[] pair = BracketPair(text, Input.CaretIndex);
        // The hovered list row takes priority over the parameter at the caret for the accent
        // highlight.
        string lit = _hoverName ?? CaretParamName();
        int badFrom = -1, badTo = -1;
        // The error range is used only when it has a positive length and lies wholly inside the
        // text.
        if (diag != null && diag.Kind == DiagKind.Error && diag.Len > 0 && diag.Pos >= 0 && diag.Pos + diag.Len <= text.Length)
        {
            badFrom = diag.Pos;
            badTo = diag.Pos + diag.Len;
        }

        foreach (var tok in FormulaLexer.Scan(text, _snap))
        {
            // Each token is split at the error range, so only the faulty part gets the squiggle.
            foreach (var piece in Split(tok, badFrom, badTo))
            {
                var run = new Run(piece.Text);
                switch (tok.Kind)
                {
                    case TokKind.Param:
                        run.Foreground = param;
                        // Parameter highlight is skipped on the error part so the error colouring
                        // stays readable.
                        if (!piece.Bad && lit != null && tok.Param != null && tok.Param.Name == lit) run.Background = accentTint;
                        break;
                    case TokKind.Func:    run.Foreground = func; run.FontWeight = FontWeights.Bold; break;
                    case TokKind.Number:  run.Foreground = num;   break;
                    case TokKind.Unit:    run.Foreground = unit;  break;
                    case TokKind.Text:    run.Foreground = str;   break;
                    case TokKind.Op:
                    case TokKind.Comma:   run.Foreground = op;    break;
                    case TokKind.Unknown: run.Foreground = error; break;
                    default:              run.Foreground = plain; break;
                }

                if (tok.Kind == TokKind.Open || tok.Kind == TokKind.Close)
                {
                    bool paired = pair != null && (piece.Start == pair[0] || piece.Start == pair[1]);
                    // A bracket at the caret with no partner is painted as an error. Otherwise
                    // both brackets of the pair get the accent tint.
                    if (pair != null && pair[1] < 0 && piece.Start == pair[0])
                    {
                        run.Foreground = error;
                        run.Background = errorTint;
                    }
                    else if (paired)
                    {
                        run.Background = accentTint;
                    }
                }

                // The error styling is applied last, so it overrides the token colours.
                if (piece.Bad)
                {
                    run.Foreground = error;
                    run.TextDecorations = Squiggle(error);
                }
                Overlay.Inlines.Add(run);
            }
        }

        // Alignment is retried until it succeeds once, because early calls can run before the text
        // has a measurable layout.
        if (!_aligned) Dispatcher.BeginInvoke((Action)AlignOverlay, DispatcherPriority.Loaded);
    }

    private static IEnumerable<Piece> Split(Tok t, int badFrom, int badTo)
    {
        int from = t.Start;
        int to = t.Start + t.Length;
        // A token outside the error range stays whole. Example: token "abcdef" at 5 with error
        // 7..9 splits into "ab"@5, "cd"@7 (bad), "ef"@9.
        if (badFrom < 0 || badTo <= from || badFrom >= to)
        {
            yield return new Piece { Text = t.Text, Start = from, Bad = false };
            yield break;
        }

        int cutA = Math.Max(from, badFrom);
        int cutB = Math.Min(to, badTo);
        if (cutA > from)
            yield return new Piece { Text = t.Text.Substring(0, cutA - from), Start = from };
        yield return new Piece { Text = t.Text.Substring(cutA - from, cutB - cutA), Start = cutA, Bad = true };
        if (cutB < to)
            yield return new Piece { Text = t.Text.Substring(cutB - from), Start = cutB };
    }

    /// <summary>Скобка у курсора и её пара; вторая -1 — пары нет.</summary>
    private static int[] BracketPair(string text, int caret)
    {
        // Weights are +1 for '(', −1 for ')' and 0 elsewhere, including out of range. The bracket
        // right of the caret wins over the one to its left.
        Func<int, int> weight = i => i < 0 || i >= text.Length ? 0 : text[i] == '(' ? 1 : text[i] == ')' ? -1 : 0;
        int at = weight(caret) != 0 ? caret : weight(caret - 1) != 0 ? caret - 1 : -1;
        if (at < 0) return null;

        // The scan moves in the bracket's direction until depth returns to 0. In "a(b)c" with
        // caret 1 the result is [1,3], and with caret 4 it is [3,1].
        int step = weight(at);
        int depth = 0;
        int pos = at;
        while (pos >= 0 && pos < text.Length)
        {
            depth += weight(pos);
            if (depth == 0) return new[] { at, pos };
            pos += step;
        }
        // Reaching the end of the text means the bracket has no partner.
        return new[] { at, -1 };
    }

    private static Geometry Freeze(Geometry g)
    {
        g.Freeze();
        return g;
    }

    private static TextDecorationCollection Squiggle(Brush color)
    {
        // The wave is tiled every 6×4 px at absolute size, and the pen painted with it is 4 px
        // wide.
        var tile = new DrawingBrush(new GeometryDrawing(null, new Pen(color, 1), Wave))
        {
            TileMode = TileMode.Tile,
            Viewbox = new Rect(0, 0, 6, 4),
            ViewboxUnits = BrushMappingMode.Absolute,
            Viewport = new Rect(0, 0, 6, 4),
            ViewportUnits = BrushMappingMode.Absolute,
            Stretch = Stretch.None,
        };
        tile.Freeze();

        var underline = new TextDecoration
        {
            Location = TextDecorationLocation.Underline,
            Pen = new Pen(tile, 4),
            PenOffset = 1,
            PenOffsetUnit = TextDecorationUnit.Pixel,
            PenThicknessUnit = TextDecorationUnit.Pixel,
        };
        var decorations = new TextDecorationCollection();
        decorations.Add(underline);
        // Frozen so the decoration can be shared by many runs without change tracking.
        decorations.Freeze();
        return decorations;
    }

    /// <summary>Сдвигает подсветку так, чтобы первый символ лёг точно на первый символ поля ввода.</summary>
    private void AlignOverlay()
    {
        // Measures the first character of the input and of the overlay in InputFrame coordinates
        // and shifts the overlay by the difference.
        if (_aligned || Overlay.Inlines.Count == 0) return;
        try
        {
            Rect inputChar = Input.GetRectFromCharacterIndex(0);
            Rect overlayChar = Overlay.ContentStart.GetCharacterRect(LogicalDirection.Forward);
            if (inputChar.IsEmpty || overlayChar.IsEmpty) return;

            WPoint a = Input.TransformToAncestor(InputFrame).Transform(new WPoint(inputChar.X, inputChar.Y));
            WPoint b = Overlay.TransformToAncestor(InputFrame).Transform(new WPoint(overlayChar.X, overlayChar.Y));
            double dx = a.X - b.X;
            double dy = a.Y - b.Y;
            if (double.IsNaN(dx) || double.IsNaN(dy)) return;
            // Offsets above 20 px are taken as a bad measurement and not applied. Layout
            // exceptions are swallowed and the next paint tries again.
            if (Math.Abs(dx) > 20 || Math.Abs(dy) > 20) return;

            Overlay.Margin = new Thickness(dx, dy, dx, 0);
            _aligned = true;
        }
        catch
        {
        }
    }

    private void Input_Changed(object sender, TextChangedEventArgs e)
    {
        // Ignored for code-driven text and when nothing is selected.
        if (_suppress || _selName == null) return;
        // The text is stored as the draft even when it matches the stored formula. IsDirty decides
        // later whether it counts.
        _drafts[_selName] = Input.Text;
        _engine.Forget();
        // The selected parameter updates at once, while the full list refresh is debounced.
        RefreshSelection();
        DeferRefreshAll();
        UpdateSchema();
        UpdateAutocomplete(true);
        // Right after typing '(' of a size_lookup, the table list is forced open.
        if (JustOpenedLookup()) UpdateAutocomplete(false, true);
    }

    private void Input_Caret(object sender, RoutedEventArgs e)
    {
        if (_suppress) return;
        // Moving the caret repaints the bracket and parameter highlights with the last diagnostic,
        // without checking again.
        PaintOverlay(_lastDiag);
        UpdateSchema();
        if (AcPopup.IsOpen) PlaceAcPopup();
    }

    private string CaretParamName()
    {
        // Without keyboard focus there is no caret highlight.
        if (!Input.IsKeyboardFocusWithin) return null;
        string text = Input.Text ?? "";
        int caret = Input.CaretIndex;
        foreach (var t in FormulaLexer.Scan(text, _snap))
        {
            // A caret at either edge of a parameter token still counts as on it.
            if (t.Kind == TokKind.Param && t.Param != null && caret >= t.Start && caret <= t.Start + t.Length)
                return t.Param.Name;
        }
        return null;
    }

    private void Row_HoverOn(object sender, MouseEventArgs e)
    {
        // Repaints only when the hovered row actually changes.
        if ((sender as FrameworkElement)?.DataContext is not ParamRow row || row.Name == _hoverName) return;
        _hoverName = row.Name;
        PaintOverlay(_lastDiag);
    }

    private void Row_HoverOff(object sender, MouseEventArgs e)
    {
        if (_hoverName == null) return;
        _hoverName = null;
        PaintOverlay(_lastDiag);
    }

    /// <summary>
    /// The overlay is moved up by the input's vertical offset so the colours stay over their text.
    /// </summary>
    private void Input_Scrolled(object sender, ScrollChangedEventArgs e) => OverlayShift.Y = -e.VerticalOffset;

    private void Input_KeyDown(object sender, KeyEventArgs e)
    {
        // Ctrl+Space forces the list even for a word shorter than two letters, and inside a
        // size_lookup it shows the argument list.
        if (e.Key == Key.Space && Keyboard.Modifiers == ModifierKeys.Control)
        {
            e.Handled = true;
            UpdateAutocomplete(false, true);
            return;
        }

        // While the list is open, arrows move through it, Enter and Tab accept, and Escape closes
        // it.
        if (AcPopup.IsOpen)
        {
            if (e.Key == Key.Escape) { AcPopup.IsOpen = false; e.Handled = true; return; }
            if (e.Key == Key.Down) { MoveAc(1); e.Handled = true; return; }
            if (e.Key == Key.Up) { MoveAc(-1); e.Handled = true; return; }
            if (e.Key == Key.Enter || e.Key == Key.Tab) { CommitAc(); e.Handled = true; return; }
        }

        // Tab and Enter are taken over so the field indents instead of moving focus or inserting a
        // bare newline.
        if (e.Key == Key.Tab)
        {
            e.Handled = true;
            HandleTab(Keyboard.Modifiers == ModifierKeys.Shift);
            return;
        }
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            HandleEnter();
        }
    }

    private void HandleTab(bool shift)
    {
        string text = Input.Text ?? "";
        int caret = Input.CaretIndex;
        int lineStart = text.LastIndexOf('\n', Math.Max(0, caret - 1)) + 1;
        if (!shift)
        {
            // Tab replaces the selection with one indent step.
            Insert(Pad, 0);
            return;
        }
        // Shift+Tab removes up to three leading spaces from the current line, looking only between
        // the line start and the caret. The caret moves left by the same amount.
        var lead = Regex.Match(text.Substring(lineStart, Math.Max(0, caret - lineStart)), "^ {1,3}");
        if (!lead.Success) return;
        SetText(text.Remove(lineStart, lead.Value.Length), Math.Max(lineStart, caret - lead.Value.Length));
    }

    /// <summary>Новая строка с отступом текущей; после «(» или «,» — на шаг глубже.</summary>
    private void HandleEnter()
    {
        string text = Input.Text ?? "";
        int caret = Input.CaretIndex;
        int lineStart = text.LastIndexOf('\n', Math.Max(0, caret - 1)) + 1;
        string line = text.Substring(lineStart, Math.Max(0, caret - lineStart));
        string indent = Regex.Match(line, "^ *").Value;
        // After "(" or ",", optionally followed by spaces, the new line goes one step deeper.
        // Example: "if(a," gives "\n" + indent + "   ".
        string deeper = Regex.IsMatch(line, @"[(,]\s*$") ? Pad : "";
        Insert("\n" + indent + deeper, 0);
    }

    private void Insert(string what, int backspaces)
    {
        string text = Input.Text ?? "";
        // Replaces the selection plus the given number of characters before it, and puts the caret
        // after the inserted text.
        int from = Math.Max(0, Input.SelectionStart - backspaces);
        int to = Input.SelectionStart + Input.SelectionLength;
        SetText(text.Substring(0, from) + what + text.Substring(Math.Min(to, text.Length)), from + what.Length);
    }

    /// <summary>Вставка с пробелом-разделителем, где он нужен; курсор встаёт внутрь первых скобок.</summary>
    private void InsertSmart(string what, int backspaces = 0)
    {
        if (string.IsNullOrEmpty(what)) return;
        string text = Input.Text ?? "";
        int from = Math.Max(0, Input.SelectionStart - backspaces);
        int to = Math.Min(Input.SelectionStart + Input.SelectionLength, text.Length);
        string before = text.Substring(0, from);
        char prev = before.Length > 0 ? before[before.Length - 1] : '\0';
        // A space is added before the inserted text only when the preceding character is neither
        // whitespace nor an operator, bracket or comma. "2" then "[W]" gives "2 [W]".
        string piece = (before.Length > 0 && !char.IsWhiteSpace(prev) && "(,+-*/^<>=".IndexOf(prev) < 0 ? " " : "") + what;
        int paren = piece.IndexOf('(');
        // The caret lands just inside the first '(' of the insert, or after the insert if it has
        // none.
        int caret = from + (paren >= 0 ? paren + 1 : piece.Length);
        SetText(before + piece + text.Substring(to), caret);
    }

    private void SetText(string text, int caret)
    {
        // Text set here stores the draft and refreshes everything at once, instead of going
        // through Input_Changed and its debounce.
        _suppress = true;
        Input.Text = text;
        Input.CaretIndex = Math.Max(0, Math.Min(caret, text.Length));
        _suppress = false;
        if (_selName != null) _drafts[_selName] = text;
        RefreshAll();
        Input.Focus();
    }

    private void UpdateAutocomplete(bool onlyIfTyping, bool force = false)
    {
        string word = WordBeforeCaret();
        // A forced call first offers the size_lookup argument list. Only outside a lookup does it
        // fall back to the generic list.
        if (force && LookupAutocomplete(word)) return;
        // Unforced updates need a word of at least two letters, otherwise the list closes.
        if (!force && (string.IsNullOrEmpty(word) || word.Length < 2))
        {
            AcPopup.IsOpen = false;
            return;
        }

        IEnumerable<ParamInfo> matches = _snap.Params
            .Where(p => !BrasanixParamKinds.IsOpaque(p.Kind) && p.Name != _selName)
            .Where(p => Fits(p.Name, word));
        // With a word, prefix matches rank before substring matches, then shorter names first.
        if (!string.IsNullOrEmpty(word))
            matches = matches.OrderBy(p => p.Name.StartsWith(word, StringComparison.CurrentCultureIgnoreCase) ? 0 : 1)
                .ThenBy(p => p.Name.Length);

        // Parameters come before functions. A chosen parameter is inserted in square brackets.
        var items = matches.Select(p => new AcItem
        {
            Kind = p.Kind == BrasanixParamKind.Text ? "T" : p.Kind == BrasanixParamKind.YesNo ? "?" : "#",
            Name = p.Name,
            Meta = Meta(p),
            Insert = "[" + p.Name + "]",
            Tone = Brush("SynParam"),
        }).ToList();

        IEnumerable<FuncFact> funcs = FormulaFacts.Functions.Where(f => Fits(f.Name, word));
        if (!string.IsNullOrEmpty(word))
            funcs = funcs.OrderBy(f => f.Name.StartsWith(word, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                .ThenBy(f => f.Name.Length);
        items.AddRange(funcs.Select(f => new AcItem
        {
            Kind = "fx", Name = f.Signature, Meta = f.Hint, Insert = f.Insert, Tone = Brush("SynFunc"),
        }));

        if (items.Count == 0)
        {
            AcPopup.IsOpen = false;
            return;
        }
        AcHead.Text = (string.IsNullOrEmpty(word) ? "Параметры и функции" : "Подходит под «" + word + "»") + " · " + items.Count;
        AcList.ItemsSource = items;
        AcList.SelectedIndex = 0;
        PlaceAcPopup();
        AcPopup.IsOpen = true;
    }

    private void PlaceAcPopup()
    {
        try
        {
            // The popup goes just below the caret. Measuring can throw before layout, and then the
            // old position is kept.
            Rect at = Input.GetRectFromCharacterIndex(Input.CaretIndex);
            AcPopup.HorizontalOffset = Math.Max(0, at.Left - 8);
            AcPopup.VerticalOffset = at.Bottom + 4;
        }
        catch
        {
        }
    }

    private string WordBeforeCaret()
    {
        string text = Input.Text ?? "";
        int caret = Math.Min(Input.CaretIndex, text.Length);
        // The word is the trailing identifier before the caret: a letter or underscore followed by
        // letters, digits or underscores.
        var m = Regex.Match(text.Substring(0, caret), @"[\p{L}_][\p{L}\p{Nd}_]*$");
        return m.Success ? m.Value : "";
    }

    private void MoveAc(int delta)
    {
        int count = AcList.Items.Count;
        if (count == 0) return;
        // Moves the selection, clamped to the first and last items, and scrolls it into view.
        AcList.SelectedIndex = Math.Max(0, Math.Min(count - 1, AcList.SelectedIndex + delta));
        AcList.ScrollIntoView(AcList.SelectedItem);
    }

    private void CommitAc()
    {
        var item = AcList.SelectedItem as AcItem;
        AcPopup.IsOpen = false;
        if (item == null) return;
        // The typed word is passed as the backspace count, so the partial word is replaced by the
        // chosen item.
        InsertSmart(item.Insert ?? item.Name, WordBeforeCaret().Length);
    }

    private void Ac_Commit(object sender, MouseButtonEventArgs e) => CommitAc();

    private void ApplyDeckState()
    {
        PaletteBox.Visibility = _paletteOpen ? Visibility.Visible : Visibility.Collapsed;
        PaletteFoot.Visibility = _paletteOpen ? Visibility.Visible : Visibility.Collapsed;
        PaletteRow.Height = _paletteOpen ? new GridLength(1, GridUnitType.Star) : GridLength.Auto;
        PaletteCap.Text = _paletteOpen ? "клик — вставить в курсор" : "свёрнуты · Ctrl+Пробел даёт то же в поле";
        PaletteChevron.Data = BrasanixIcons.Of(_paletteOpen ? "chevron-down" : "chevron-up");
    }

    private void Palette_Toggle(object sender, MouseButtonEventArgs e)
    {
        _paletteOpen = !_paletteOpen;
        ApplyDeckState();
    }

    private bool RowVisible(object o)
    {
        // Rows pass the search if the text appears in the name or the draft formula, ignoring
        // case.
        if (o is not ParamRow row || _snap == null) return false;

        string search = _search;
        if (search.Length > 0
            && row.Name.IndexOf(search, StringComparison.CurrentCultureIgnoreCase) < 0
            && DraftFormulaOf(row.Name).IndexOf(search, StringComparison.CurrentCultureIgnoreCase) < 0)
            return false;

        if (_filter == "all") return true;
        var p = _snap.Find(row.Name);
        if (p == null) return false;
        string formula = DraftFormulaOf(row.Name);
        // The new-changes filter shows pending rows. The formula filter shows any row with a draft
        // formula, and the remaining filter shows only rows whose diagnostic is an error.
        if (_filter == "new") return Pending(row.Name);
        if (string.IsNullOrWhiteSpace(formula)) return false;
        if (_filter == "fx") return true;
        return FormulaDiagnostics.Check(p, formula, _engine, _typeIndex).Kind == DiagKind.Error;
    }

    private void Search_Changed(object sender, TextChangedEventArgs e)
    {
        // The search string is trimmed. Group expansion is synced before the view is refreshed so
        // matches are not hidden in collapsed groups.
        _search = ((sender as TextBox)?.Text ?? "").Trim();
        UpdateSearchChrome();
        SyncGroupCollapse();
        _view?.Refresh();
    }

    private void UpdateSearchChrome()
    {
        SearchHint.Visibility = Search.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ClearSearch_Click(object sender, RoutedEventArgs e) => Search.Text = "";

    private void Filter_Click(object sender, RoutedEventArgs e)
    {
        var button = sender as ToggleButton;
        string tag = button?.Tag as string ?? "all";
        // Unchecking the active filter falls back to showing all. The four buttons are then set to
        // reflect that single filter.
        _filter = button == null || button.IsChecked != true ? "all" : tag;
        FilterAll.IsChecked = _filter == "all";
        FilterFx.IsChecked = _filter == "fx";
        FilterBad.IsChecked = _filter == "bad";
        FilterNew.IsChecked = _filter == "new";
        SyncGroupCollapse();
        RefreshAll();
        _view?.Refresh();
    }

    private void ParamList_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_suppress) return;
        // Selection changes made from code, or re-selecting the current row, are ignored.
        if (ParamList.SelectedItem is not ParamRow row || row.Name == _selName) return;
        Select(row.Name);
    }

    private void Select(string name)
    {
        var p = _snap.Find(name);
        if (p == null) return;
        // The target's group is expanded so the selected row is visible.
        SectOf(GroupTitle(p)).Collapsed = false;
        _selName = name;
        AcPopup.IsOpen = false;
        LoadDraftIntoInput();
        RefreshAll();
        Input.Focus();
    }

    private void Row_Context(object sender, MouseButtonEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not ParamRow row) return;
        e.Handled = true;
        // A right-click selects the row before the menu opens, so the menu acts on the shown
        // parameter.
        if (row.Name != _selName) Select(row.Name);

        var menu = new ContextMenu { Style = (Style)FindResource("Ctx") };
        menu.Items.Add(CtxItem("Вставить в формулу", () => InsertSmart("[" + row.Name + "]")));
        menu.Items.Add(CtxItem("Сделать копию…", () => CopyParam(row.Name), row.CanCopy,
            "Параметры такого рода редактор не заводит"));
        // The delete item toggles, so a marked row offers to keep the parameter.
        menu.Items.Add(CtxItem(row.IsDeleted ? "Не удалять" : "Удалить параметр", () => ToggleDelete(row.Name), row.CanDelete,
            "Встроенный параметр Revit — его не удалить"));
        menu.PlacementTarget = sender as UIElement;
        menu.IsOpen = true;
    }

    private MenuItem CtxItem(string header, Action go, bool enabled = true, string tip = null)
    {
        var item = new MenuItem
        {
            Header = header,
            Style = (Style)FindResource("CtxItem"),
            IsEnabled = enabled,
            ToolTip = tip,
        };
        // Disabled items keep their tooltip so the reason they are disabled is still shown.
        if (tip != null) ToolTipService.SetShowOnDisabled(item, true);
        item.Click += (s, e) => go();
        return item;
    }

    private void Insert_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not string name || name.Length == 0) return;
        InsertSmart("[" + name + "]");
    }

    private void Palette_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not string insert || insert.Length == 0) return;
        // The wizard entry opens the builder instead of inserting its tag.
        if (insert == WizardTag)
        {
            Wizard_Click(sender, e);
            return;
        }
        InsertSmart(insert);
    }

    private void Palette_Hover(object sender, MouseEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not PaletteItem item) return;
        PaletteHint.Inlines.Clear();
        // The hovered item's label and hint appear in the footer, with the wizard entry in the
        // accent colour.
        PaletteHint.Inlines.Add(new Run(item.Label)
        {
            FontFamily = new FontFamily("Cascadia Mono, Consolas"),
            FontWeight = FontWeights.SemiBold,
            Foreground = Brush(item.IsWizard ? "Accent" : "SynFunc"),
        });
        PaletteHint.Inlines.Add(new Run("  " + item.Hint) { Foreground = Brush("Text2") });
    }

    private void Palette_Unhover(object sender, MouseEventArgs e) => ResetPaletteHint();

    private void ResetPaletteHint()
    {
        PaletteHint.Inlines.Clear();
        PaletteHint.Inlines.Add(new Run("Наведите на функцию — здесь появится описание. Клик вставит её в место курсора."));
    }

    private void Down_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is string name && name.Length > 0)
            Select(name);
    }

    private void Fix_Click(object sender, RoutedEventArgs e)
    {
        // Applies the replacement text kept by ShowDiag and puts the caret at its end.
        if (BtnFix.Tag is not string fixedText) return;
        SetText(fixedText, fixedText.Length);
    }

    private bool IsDirty(string name)
    {
        var p = _snap.Find(name);
        // Created parameters are always dirty. Existing ones are dirty only when their draft
        // differs from the stored formula after both are passed through
        // FormulaDiagnostics.OneLine.
        if (p != null && p.IsNew) return true;
        if (!_drafts.TryGetValue(name, out string draft)) return false;
        string was = p?.Formula ?? "";
        return FormulaDiagnostics.OneLine(draft ?? "") != FormulaDiagnostics.OneLine(was);
    }

    /// <summary>
    /// Pending covers both edited formulas and removal marks.
    /// </summary>
    private bool Pending(string name) => IsDirty(name) || _deleted.Contains(name);

    private List<FormulaEdit> DirtyEdits()
    {
        // Order of edits: creations, then formula changes on existing parameters that are not
        // marked for removal, then removals, each sorted by name.
        var edits = NewParamEdits().OrderBy(e => e.Name, StringComparer.CurrentCulture).ToList();
        edits.AddRange(_drafts.Keys
            .Where(n => IsDirty(n) && _snap.Find(n)?.IsNew != true && !_deleted.Contains(n))
            .OrderBy(n => n, StringComparer.CurrentCulture)
            .Select(n => new FormulaEdit
            {
                Name = n,
                Was = _snap.Find(n)?.Formula ?? "",
                Now = FormulaDiagnostics.OneLine(_drafts[n] ?? ""),
            }));
        edits.AddRange(DeleteEdits());
        return edits;
    }

    /// <summary>
    /// The same three sources are merged without duplicates, for the counter and status line.
    /// </summary>
    private List<string> DirtyNames()
        => _newParams.Select(p => p.Name)
            .Concat(_drafts.Keys.Where(n => IsDirty(n) && _snap.Find(n)?.IsNew != true))
            .Concat(_deleted)
            .Distinct(StringComparer.Ordinal)
            .ToList();

    private void RefreshDirty()
    {
        var names = DirtyNames();
        DirtyLabel.Text = names.Count > 0
            ? "Изменено параметров: " + names.Count + ". В семейство ничего не записано."
            : "Изменено параметров: 0. В семейство ничего не записано.";
        // Reverting one parameter is enabled only when the selected one is dirty.
        BtnPrev.IsEnabled = !string.IsNullOrEmpty(_selName) && IsDirty(_selName);
        BtnApply.Content = "Применить в семейство (" + names.Count + ")";
        BtnApply.IsEnabled = names.Count > 0;
        BtnRevert.IsEnabled = names.Count > 0;
        StatusLeft.Text = _snap.Params.Count + " параметров · " + _snap.Types.Count + " типов";
        StatusMid.Text = names.Count > 0 ? "правки: " + string.Join(", ", names.Take(6)) : "правок нет";
    }

    private void Prev_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_selName)) return;
        // Dropping the draft makes DraftFormulaOf return the stored formula again.
        _drafts.Remove(_selName);
        LoadDraftIntoInput();
        RefreshAll();
        Input.Focus();
    }

    private void Revert_Click(object sender, RoutedEventArgs e)
    {
        // If the user refuses to lose created parameters that have formulas, nothing is reverted.
        if (!DropNewParams()) return;
        _deleted.Clear();
        _drafts.Clear();
        BuildRows();
        // Selection falls back to the first parameter if the selected one was a dropped creation.
        if (_snap.Find(_selName) == null) _selName = _snap.Params.FirstOrDefault()?.Name;
        LoadDraftIntoInput();
        RefreshAll();
    }

    private void Apply_Click(object sender, RoutedEventArgs e)
    {
        var edits = DirtyEdits();
        if (edits.Count == 0) return;
        ShowApplyDialog(edits);
    }

    private void WriteToFamily()
    {
        var edits = DirtyEdits();
        // The edits are built again here, so the write reflects the draft as it is at this moment.
        if (edits.Count == 0) return;

        ApplyResult result;
        try
        {
            // A thrown exception leaves every draft in place and only reports the error.
            result = FormulaApply.Run(_doc, edits);
        }
        catch (Exception ex)
        {
            BrasanixLog.Write("formula: применение упало: " + ex);
            MessageBox.Show(this, ex.Message, "Brasanix · Формулы", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        if (result.Applied > 0) _applied = true;
        foreach (var edit in edits)
        {
            // Drafts and removal marks are cleared only for edits without an Error, and only when
            // the write was not rolled back. Anything else stays on the draft for another attempt.
            if (edit.Error == null && !result.RolledBack)
            {
                _drafts.Remove(edit.Name);
                if (edit.Remove) _deleted.Remove(edit.Name);
            }
        }
        // Reloading re-reads the family. RestoreNewParams then drops the created parameters that
        // now exist there.
        Reload(_selName);
        MessageBox.Show(this, result.Summary, "Brasanix · Формулы", MessageBoxButton.OK,
            result.RolledBack || result.Failed.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
    }

    /// <summary>
    /// Brushes come from the theme through this window's resources, so code-set colours follow
    /// theme changes.
    /// </summary>
    private Brush Brush(string key) => BrasanixTheme.Brush(Resources, key);

    private static string Shorten(string s, int max)
        => !string.IsNullOrEmpty(s) && s.Length > max ? s.Substring(0, max - 1) + "…" : s ?? "";

    /// <summary>
    /// Part of a token for the overlay. Start is its offset in the input text, used to match
    /// bracket positions.
    /// </summary>
    private struct Piece
    {
        public string Text;
        public int Start;
        public bool Bad;
    }
}
