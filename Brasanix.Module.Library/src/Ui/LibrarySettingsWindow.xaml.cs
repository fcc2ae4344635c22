/*
 * Edits one LibraryConfig in place: the constructor loads the folder rows and form controls from
 * it, and each option change, folder add or folder removal writes straight back to that same
 * object, which Result returns. The four sections live in one window, and ShowSection switches
 * between them by chip index. The inline add-folder dialog can probe a path on a worker thread,
 * with the result posted back through Dispatcher, and on connect it appends a new LibrarySource.
 * Save copies the controls into the config once more and closes with DialogResult true. Cancel and
 * Esc close with false, but edits already written to the config stay on the object.
 */
namespace Brasanix.Module.Library.Ui;

using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Brasanix.Core;
using Brasanix.Module.Library.Engine;

/// <summary>
/// Library settings: folders, index, loading and display in four sections
/// of one window. The caller reads <see cref="Result"/> when the window
/// closes with «Сохранить».
/// </summary>
public partial class LibrarySettingsWindow : Window
{
    /// <summary>
    /// The config object every handler mutates. Result hands back this same reference, so the
    /// caller sees the edits directly.
    /// </summary>
    private readonly LibraryConfig _config;
    /// <summary>
    /// May be null. LastRun, Describe and Rebuild_Click each check it before use.
    /// </summary>
    private readonly LibraryIndex _live;
    private readonly ObservableCollection<SectionChip> _sections = new();
    private readonly ObservableCollection<PathRow> _paths = new();
    /// <summary>
    /// Set only while FillForm pushes config values into the controls. If change events reach
    /// Option_Changed during that time, the handler returns early and writes nothing back.
    /// </summary>
    private bool _filling;

    public LibrarySettingsWindow(LibraryConfig config, LibraryIndex live, int section = 0)
    {
        InitializeComponent();

        // A null config is replaced by defaults, so Result is never null.
        _config = config ?? new LibraryConfig();
        _live = live;

        Sections.ItemsSource = _sections;
        Paths.ItemsSource = _paths;

        // Chip Index values 0–3 must match the numbers ShowSection compares against and the
        // constructor's section argument.
        _sections.Add(new SectionChip { Index = 0, Name = "Папки", Icon = "folder" });
        _sections.Add(new SectionChip { Index = 1, Name = "Индекс", Icon = "rotate-ccw" });
        _sections.Add(new SectionChip { Index = 2, Name = "Загрузка", Icon = "download" });
        _sections.Add(new SectionChip { Index = 3, Name = "Отображение", Icon = "layout-grid" });

        // _live is assigned above because Describe, called from FillPaths, reads it for each row's
        // stats line.
        FillPaths();
        FillForm();
        ShowSection(section);

        StatusVersion.Text = $"Brasanix {Version()}";
        IndexRun.Text = LastRun();

        PreviewKeyDown += Window_Key;
    }

    /// <summary>True when the user asked for a full index rebuild.</summary>
    public bool RebuildRequested { get; private set; }
    public LibraryConfig Result => _config;

    private static string Version()
    {
        try
        {
            var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            return version == null ? "1.0" : version.ToString(3);
        }
        catch (Exception)
        {
            return "1.0";
        }
    }

    private string LastRun()
    {
        // A default BuiltAt means no build has run yet, even when an index object exists.
        if (_live == null || _live.BuiltAt == default)
        {
            return "Индекс ещё не собирался";
        }

        // An index built at 16:05 holding 42 files reads "Последний прогон 16:05 · семейств 42".
        return "Последний прогон " + _live.BuiltAt.ToString(
            "HH:mm", CultureInfo.CurrentCulture) + " · семейств " + _live.Files.Count;
    }

    private void Section_Click(object sender, MouseButtonEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not SectionChip chip)
        {
            return;
        }

        ShowSection(chip.Index);
    }

    /// <summary>
    /// An index outside 0–3 leaves no chip active and every section collapsed.
    /// </summary>
    private void ShowSection(int index)
    {
        foreach (var chip in _sections)
        {
            chip.Active = chip.Index == index;
        }

        SecPaths.Visibility = index == 0 ? Visibility.Visible : Visibility.Collapsed;
        SecIndex.Visibility = index == 1 ? Visibility.Visible : Visibility.Collapsed;
        SecLoad.Visibility = index == 2 ? Visibility.Visible : Visibility.Collapsed;
        SecView.Visibility = index == 3 ? Visibility.Visible : Visibility.Collapsed;
    }

    // --- Папки ---------------------------------------------------------------

    private void FillPaths()
    {
        _paths.Clear();
        foreach (var source in _config.Sources)
        {
            var row = new PathRow(source);
            Describe(row);
            _paths.Add(row);
        }

        // The empty-list placeholder shows only when the config has no sources.
        NoPaths.Visibility = _paths.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// The stats line: <code>42 семейств · с вложенными · индекс 04:17</code> for
    /// the source the live index was built from, a plain confirmation for any
    /// other, and a short text for one that is unavailable.
    /// </summary>
    private void Describe(PathRow row)
    {
        // An unavailable source is flagged Bad and gets no recursion text or count.
        if (!row.Source.Available)
        {
            row.State = "недоступна";
            row.Bad = true;
            return;
        }
        row.Bad = false;

        // Keys are compared case-insensitively. Only the source the live index was built from
        // shows the file count and build time; every other available source gets the plain
        // "подключена" line.
        var indexed = _live?.Source != null &&
                      string.Equals(_live.Source.Key, row.Source.Key,
                                    StringComparison.OrdinalIgnoreCase);
        var kind = row.Source.Recursive ? "с вложенными" : "только верхний уровень";
        row.State = indexed
            ? _live!.Files.Count + " семейств · " + kind +
              " · индекс " + _live.BuiltAt.ToString("HH:mm", CultureInfo.CurrentCulture)
            : "подключена · " + kind;
    }

    private void RemovePath_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not PathRow row)
        {
            return;
        }

        // The row wraps the very source object held by the config, so removing it by reference
        // drops it from both the config and the visible list.
        _config.Sources.Remove(row.Source);
        _paths.Remove(row);
        NoPaths.Visibility = _paths.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        Note("Папка убрана: " + row.Source.Name);
    }

    // --- Форма ---------------------------------------------------------------

    private static readonly string[] WhenValues = { "startup", "hourly", "manual" };
    /// <summary>
    /// Each array's order must match its combo box's item order, because SelectedIndex converts to
    /// and from these strings.
    /// </summary>
    private static readonly string[] SortValues = { "name", "date", "size" };
    private static readonly string[] SubValues = { "types", "path", "none" };

    private void FillForm()
    {
        _filling = true;
        // An unknown stored value gives IndexOf −1, which Math.Max turns into 0. A config holding
        // "weekly", for example, shows the first item, "startup".
        IndexWhen.SelectedIndex = Math.Max(0, Array.IndexOf(WhenValues, _config.IndexWhen));
        ChkPreview.IsChecked = _config.Preview;
        ChkOverwrite.IsChecked = _config.Overwrite;
        ChkOnlyTypes.IsChecked = _config.OnlyCheckedTypes;
        ViewMode.SelectedIndex = _config.Tiles ? 1 : 0;
        SortMode.SelectedIndex = Math.Max(0, Array.IndexOf(SortValues, _config.Sort));
        SubMode.SelectedIndex = Math.Max(0, Array.IndexOf(SubValues, _config.SubLine));
        _filling = false;
    }

    private void Option_Changed(object sender, RoutedEventArgs e)
    {
        if (_filling)
        {
            return;
        }

        // Math.Max covers a combo box with no selection (−1), which writes the first value instead
        // of throwing on a negative index.
        _config.IndexWhen = WhenValues[Math.Max(0, IndexWhen.SelectedIndex)];
        _config.Preview = ChkPreview.IsChecked == true;
        _config.Overwrite = ChkOverwrite.IsChecked == true;
        _config.OnlyCheckedTypes = ChkOnlyTypes.IsChecked == true;
        // Item 1 of ViewMode is the tile grid and item 0 the list.
        _config.Tiles = ViewMode.SelectedIndex == 1;
        _config.Sort = SortValues[Math.Max(0, SortMode.SelectedIndex)];
        _config.SubLine = SubValues[Math.Max(0, SubMode.SelectedIndex)];
    }

    // --- Индекс --------------------------------------------------------------

    private void Rebuild_Click(object sender, RoutedEventArgs e)
    {
        // The index is invalidated at once. RebuildRequested only tells the caller, after the
        // window closes, that a full rebuild was asked for.
        RebuildRequested = true;
        _live?.Invalidate();
        IndexRun.Text = "Индекс сброшен — соберётся при закрытии окна";
        Note("Индекс будет собран заново");
    }

    // --- Диалог папки --------------------------------------------------------

    private void AddPath_Click(object sender, RoutedEventArgs e)
    {
        // Each opening resets the dialog, taking the nested, preview and schedule defaults from
        // the current config.
        DlgPath.Text = string.Empty;
        DlgName.Text = string.Empty;
        DlgNested.IsChecked = _config.Nested;
        DlgPreview.IsChecked = _config.Preview;
        DlgReadOnly.IsChecked = false;
        DlgSkip.Text = "_Архив, _Черновики";
        DlgWhen.SelectedIndex = Math.Max(0, Array.IndexOf(WhenValues, _config.IndexWhen));

        DlgProbeText.Text = string.Empty;
        DlgBanner.Visibility = Visibility.Collapsed;
        // Connect stays disabled until DlgPath_Changed sees non-blank text.
        DlgConnect.IsEnabled = false;

        FolderDialog.Visibility = Visibility.Visible;
        DlgPath.Focus();
    }

    private void CloseDialog_Click(object sender, RoutedEventArgs e)
    {
        FolderDialog.Visibility = Visibility.Collapsed;
    }

    private void DlgPath_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        var path = (DlgPath.Text ?? string.Empty).Trim();
        DlgPathHint.Visibility = path.Length > 0
            ? Visibility.Collapsed : Visibility.Visible;
        DlgConnect.IsEnabled = path.Length > 0;
        // Any edit clears the last probe result so it cannot describe a different path.
        DlgProbeText.Text = string.Empty;
        DlgBanner.Visibility = Visibility.Collapsed;

        // The name hint previews the name Connect_Click would use if the name field is left empty.
        DlgNameHint.Text = LastSegment(path) ?? "по имени папки";
    }

    private void DlgName_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        DlgNameHint.Visibility = (DlgName.Text ?? string.Empty).Length > 0
            ? Visibility.Collapsed : Visibility.Visible;
    }

    private static string? LastSegment(string path)
    {
        // "C:\Families\Doors\" splits into [C:, Families, Doors] and yields "Doors". An empty
        // path, or one made only of separators, yields null.
        var parts = (path ?? string.Empty).Split(new[] { '\\', '/' },
            StringSplitOptions.RemoveEmptyEntries);
        return parts.Length == 0 ? null : parts[^1];
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // A failure to open the WinForms dialog is logged instead of thrown.
            using var dialog = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = "Папка с семействами",
                ShowNewFolderButton = false,
            };

            if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            {
                return;
            }

            // Setting Text raises DlgPath_Changed, which enables Connect and refreshes the name
            // hint.
            DlgPath.Text = dialog.SelectedPath;
        }
        catch (Exception ex)
        {
            BrasanixLog.Write("library: выбор папки не открылся: " + ex.Message);
        }
    }

    /// <summary>
    /// Proves the folder is reachable by listing it right away, off the UI
    /// thread. The count of .rfa files and the response time are shown on the
    /// dialog; an unreachable folder gets the banner.
    /// </summary>
    private void Probe_Click(object sender, RoutedEventArgs e)
    {
        var path = (DlgPath.Text ?? string.Empty).Trim();
        if (path.Length == 0)
        {
            return;
        }

        // The path and nested flag are read here on the UI thread because the worker lambda must
        // not touch WPF controls.
        var nested = DlgNested.IsChecked == true;
        // The probe button stays disabled until the callback re-enables it, so probes do not
        // overlap.
        DlgProbe.IsEnabled = false;
        DlgProbeText.Foreground = (Brush)FindResource("Text3");
        DlgProbeText.Text = "Проверяем доступ…";
        DlgBanner.Visibility = Visibility.Collapsed;

        _ = System.Threading.Tasks.Task.Run(() =>
        {
            int found;
            var watch = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                // −1 marks a missing folder or any enumeration error. Take(5000) caps the count,
                // so the number shown is at most 5000 and large trees stop enumerating early.
                found = System.IO.Directory.Exists(path)
                    ? new System.IO.DirectoryInfo(path)
                        .EnumerateFiles("*.rfa", nested
                            ? System.IO.SearchOption.AllDirectories
                            : System.IO.SearchOption.TopDirectoryOnly)
                        .Take(5000).Count()
                    : -1;
            }
            catch (Exception)
            {
                found = -1;
            }
            watch.Stop();
            var elapsed = watch.ElapsedMilliseconds;

            // Marshals the result back to the UI thread, the only thread that may update the
            // dialog's controls.
            Dispatcher.BeginInvoke(() =>
            {
                DlgProbe.IsEnabled = true;

                if (found < 0)
                {
                    DlgProbeText.Text = string.Empty;
                    DlgBanner.Visibility = Visibility.Visible;
                    return;
                }

                DlgProbeText.Foreground = (Brush)FindResource("SevOk");
                DlgProbeText.Text = "Папка доступна · файлов .rfa: " + found +
                                    " · отклик " + elapsed + " мс";
            });
        });
    }

    private void Connect_Click(object sender, RoutedEventArgs e)
    {
        var path = (DlgPath.Text ?? string.Empty).Trim();
        if (path.Length == 0)
        {
            return;
        }

        var name = (DlgName.Text ?? string.Empty).Trim();
        if (name.Length == 0)
        {
            // Falls back first to the path's last segment, then to a fixed name when the path has
            // no segments.
            name = LastSegment(path) ?? "Новая папка";
        }

        var source = new LibrarySource
        {
            Name = name,
            Path = path,
            // A UNC root is a network share, everything else is local enough.
            Kind = path.StartsWith(@"\\", StringComparison.Ordinal)
                ? SourceKind.Network : SourceKind.Local,
            Recursive = DlgNested.IsChecked == true,
            ReadOnly = DlgReadOnly.IsChecked == true,
        };

        // The source joins the config at once. The dialog's nested, preview and schedule choices
        // also overwrite the config-wide values.
        _config.Sources.Add(source);
        _config.Preview = DlgPreview.IsChecked == true;
        _config.Nested = DlgNested.IsChecked == true;
        _config.IndexWhen = WhenValues[Math.Max(0, DlgWhen.SelectedIndex)];

        // The new row skips Describe. It reads "не проиндексирована" unless the source reports
        // itself unavailable.
        var row = new PathRow(source) { State = "не проиндексирована" };
        if (!source.Available)
        {
            row.State = "недоступна";
            row.Bad = true;
        }

        _paths.Add(row);
        NoPaths.Visibility = Visibility.Collapsed;
        FolderDialog.Visibility = Visibility.Collapsed;
        Note("Папка подключена: " + name);
    }

    // --- Окно ----------------------------------------------------------------

    private void Reset_Click(object sender, RoutedEventArgs e)
    {
        // Only the scalar options are reset; the connected folders stay. FillForm then refreshes
        // the controls under _filling.
        var defaults = new LibraryConfig();
        _config.IndexWhen = defaults.IndexWhen;
        _config.Preview = defaults.Preview;
        _config.Nested = defaults.Nested;
        _config.Overwrite = defaults.Overwrite;
        _config.OnlyCheckedTypes = defaults.OnlyCheckedTypes;
        _config.Tiles = defaults.Tiles;
        _config.Sort = defaults.Sort;
        _config.SubLine = defaults.SubLine;
        FillForm();
        Note("Значения по умолчанию восстановлены");
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Called directly to copy the current control values into the config; _filling is false
        // here, so the write goes through.
        Option_Changed(sender, e);
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// Hooked to PreviewKeyDown, so Esc is seen before focused child controls can consume it.
    /// </summary>
    private void Window_Key(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
        {
            return;
        }

        // Esc closes the add-folder dialog first; otherwise it cancels the
        // window.
        if (FolderDialog.Visibility == Visibility.Visible)
        {
            FolderDialog.Visibility = Visibility.Collapsed;
            e.Handled = true;
            return;
        }

        Cancel_Click(sender, e);
        e.Handled = true;
    }

    private void Note(string text)
    {
        // Feedback goes to the status bar text only; it is overwritten by the next note.
        StatusNote.Text = text;
    }
}
