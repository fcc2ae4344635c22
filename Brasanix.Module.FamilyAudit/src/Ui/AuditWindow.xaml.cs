/*
 * A modal WPF window that shows a family card of counters, lists the registered family-document
 * checks by section with per-check toggles saved to AuditSettings, runs those checks, and lets the
 * user filter, inspect and fix the findings. State is shared through _stats, _report and _all.
 * Load rebuilds every panel from them in a fixed order, and it runs again after each check run and
 * after a confirmed settings dialog. The run delegate executes on the UI thread with this window
 * as its IRunProgress. Fixes go through FixRunner after a Yes/No confirmation, and each fix can be
 * undone with Ctrl+Z.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Brasanix.Core;
using Brasanix.Core.Ui;
using Brasanix.Module.FamilyAudit.Audit;

namespace Brasanix.Module.FamilyAudit.Ui
{
    public partial class AuditWindow : Window, IRunProgress
    {
        /// <summary>
        /// Value of _section when "Все находки" is selected. Any other value is a group name that
        /// findings are matched against.
        /// </summary>
        private const string AllSections = "*";

        /// <summary>
        /// Left-panel rows bound to GroupsList. The first row is the all-findings row and the rest
        /// are one row per check group. FillGroups rebuilds all of them.
        /// </summary>
        private readonly ObservableCollection<GroupRow> _groups = new ObservableCollection<GroupRow>();

        /// <summary>Список справа — разделы, а внутри них строки находок.</summary>
        private readonly ObservableCollection<object> _list = new ObservableCollection<object>();

        /// <summary>
        /// Every finding of the current report, wrapped for display. It is empty until a report
        /// exists. FillFindings rebuilds it, and the filter, group counters and bottom bar all read
        /// from it.
        /// </summary>
        private readonly List<FindingRow> _all = new List<FindingRow>();
        /// <summary>
        /// Names of expanded groups. FillGroups creates fresh GroupRow objects, so it uses this set
        /// to restore the expansion after a reload.
        /// </summary>
        private readonly HashSet<string> _openGroups = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Keys of expanded merged finding rows. BuildGroups uses this set to restore their
        /// expansion each time the list is rebuilt.
        /// </summary>
        private readonly HashSet<string> _openFindings = new HashSet<string>(StringComparer.Ordinal);

        private readonly UIApplication _uiApp;
        /// <summary>
        /// The delegate receives this window, so it can call Report and read IsCanceled while it
        /// runs.
        /// </summary>
        private readonly Func<IRunProgress, CheckReport> _run;
        /// <summary>
        /// May be null. In that case the card keeps showing the stats passed to the constructor.
        /// </summary>
        private readonly Func<FamilyStats> _restats;
        /// <summary>
        /// Null until a run returns a report. HasReport and most of the right panel depend on it.
        /// </summary>
        private CheckReport _report;
        private FamilyStats _stats;

        private string _section = AllSections;
        /// <summary>
        /// Set for the length of Run_Click. It blocks a second run and keeps the run button
        /// disabled.
        /// </summary>
        private bool _running;

        public AuditWindow(FamilyStats stats, UIApplication uiApp, Func<IRunProgress, CheckReport> run, Func<FamilyStats> restats)
        {
            InitializeComponent();
            // Only stats is required. uiApp, run and restats may be null, and Show, Run_Click and
            // Fix check for that before use.
            _stats = stats ?? throw new ArgumentNullException(nameof(stats));
            _uiApp = uiApp;
            _run = run;
            _restats = restats;

            GroupsList.ItemsSource = _groups;
            FindingsList.ItemsSource = _list;

            BrasanixTheme.Register(Resources);
            // The theme event is static, so the handler is removed on Closed. Otherwise the closed
            // window would stay subscribed.
            BrasanixTheme.Changed += Theme_Changed;
            Closed += (s, e) => BrasanixTheme.Changed -= Theme_Changed;

            // The card and check list are filled before any run. The right panel starts in its
            // "not checked yet" state.
            Load();
        }

        /// <param name="run">Прогон проверок.</param>
        /// <param name="restats">Свежая карточка семейства; null, если ей просто нечем обновляться.</param>
        public static void Open(FamilyStats stats, UIApplication uiApp, Func<IRunProgress, CheckReport> run, Func<FamilyStats> restats)
        {
            AuditWindow window = new AuditWindow(stats, uiApp, run, restats);
            // SetOwner стоит до ShowDialog: только так окно встаёт поверх Revit, а не за ним.
            RevitWindow.SetOwner(window, uiApp);
            // ShowDialog blocks until the window is closed.
            window.ShowDialog();
        }

        // ------------------------------------------------------------------ Данные

        private bool HasReport
        {
            get { return _report != null; }
        }

        /// <summary>
        /// The order matters. FillFindings fills _all before FillGroups and ApplyFilter read it,
        /// and FillGroups fills _groups before UpdateRunButton checks for slow groups.
        /// </summary>
        private void Load()
        {
            FillPassport();
            FillFindings();
            FillGroups();
            ApplyFilter();
            UpdateRunButton();
        }

        /// <summary>
        /// Паспорт — счётчики семейства.
        /// </summary>
        private void FillPassport()
        {
            FamilyNameText.Text = _stats.FamilyName;

            // Example: a shared family with unsaved edits gets the tags "category · общее
            // семейство · есть несохранённые правки". They are joined with " · " after two leading
            // spaces.
            List<string> tags = new List<string> { _stats.CategoryName };
            if (_stats.IsShared) { tags.Add("общее семейство"); }
            if (!string.IsNullOrEmpty(_stats.Placement)) { tags.Add(_stats.Placement); }
            if (!string.IsNullOrEmpty(_stats.SavedInVersion)) { tags.Add("Revit " + _stats.SavedInVersion); }
            if (_stats.Modified) { tags.Add("есть несохранённые правки"); }
            TagsText.Text = "  " + string.Join(" · ", tags);

            // The threshold is read on every fill, so a changed setting shows up after the next
            // Load.
            double maxMb = AuditSettings.Current.MaxFileSizeMb;

            List<StatRow> rows = new List<StatRow>();
            rows.Add(new StatRow("Типов", N(_stats.Types)));

            rows.Add(new StatRow("Параметров", N(_stats.Parameters), "общих " + _stats.SharedParameters));
            rows.Add(new StatRow("Формул", N(_stats.Formulas)));
            rows.Add(new StatRow("Вложенных", N(_stats.Nested),
                _stats.Nested > 0 ? "общих " + _stats.NestedShared : null));
            // The materials row is flagged as a warning when the family has more materials than it
            // uses. The "исп." hint appears only when there are any materials.
            rows.Add(new StatRow("Материалов", N(_stats.Materials),
                _stats.Materials > 0 ? "исп. " + _stats.MaterialsUsed : null,
                _stats.Materials > _stats.MaterialsUsed ? Severity.Warning : (Severity?)null));
            rows.Add(new StatRow("Подкатегорий", N(_stats.Subcategories)));
            rows.Add(new StatRow("Опорных плоскостей", N(_stats.ReferencePlanes)));
            rows.Add(new StatRow("Элементов", N(_stats.Elements)));

            // A negative FileBytes means the file was never saved. Otherwise the hint shows the
            // threshold, for example 12.5 MB as "порог 12,5" under a Russian culture, and the row
            // is flagged when the size exceeds it.
            rows.Add(new StatRow("Вес файла", _stats.FileSizeText,
                _stats.FileBytes < 0 ? "не сохранено" : "порог " + maxMb.ToString("0.#", CultureInfo.CurrentCulture),
                _stats.FileSizeMb > maxMb ? Severity.Warning : (Severity?)null));
            rows.Add(new StatRow("Предупреждений", N(_stats.Warnings), null, _stats.Warnings > 0 ? Severity.Warning : (Severity?)null));
            rows.Add(new StatRow("Импортов CAD", N(_stats.CadImports), null, _stats.CadImports > 0 ? Severity.Error : (Severity?)null));
            rows.Add(new StatRow("Сохранено в", _stats.SavedInVersion ?? "—",
                _stats.SavedInCurrentVersion ? null : "не текущая",
                !_stats.SavedInCurrentVersion ? Severity.Warning : (Severity?)null));

            // Rows are shown ordered by Rank. OrderBy is stable, so rows with equal rank keep the
            // order they were added in.
            StatsList.ItemsSource = rows.OrderBy(s => s.Rank).ToList();
        }

        private static string N(int value)
        {
            return value.ToString(CultureInfo.CurrentCulture);
        }

        private void FillFindings()
        {
            _all.Clear();
            if (_report != null)
            {
                foreach (Finding finding in _report.Findings) { _all.Add(new FindingRow(finding)); }
            }
            // Counts are taken per severity over the whole report, not the filtered view. Only
            // errors and warnings get a pluralised label.
            int errors = _all.Count(r => r.Finding.Severity == Severity.Error);
            int notes = _all.Count(r => r.Finding.Severity == Severity.Warning);
            int tips = _all.Count(r => r.Finding.Severity == Severity.Info);

            ErrCount.Text = N(errors);
            WarnCount.Text = N(notes);
            InfoCount.Text = N(tips);
            ErrLabel.Text = Plurals.Of(errors, "ошибка", "ошибки", "ошибок");
            WarnLabel.Text = Plurals.Of(notes, "замечание", "замечания", "замечаний");
        }

        /// <summary>
        /// Разделы левой панели — проверки семейства, сгруппированные по разделам.
        /// </summary>
        private void FillGroups()
        {
            _groups.Clear();
            AuditSettings settings = AuditSettings.Current;
            // Only checks scoped to family documents are listed.
            List<RegisteredCheck> all = BrasanixRegistry.Checks.Where(c => c.Meta.Scope == CheckScope.FamilyDocument).ToList();

            // The all-findings row has no checks. Its counter covers every finding, and it is
            // selected while no section filter is active.
            _groups.Add(new GroupRow("Все находки", null, _all.Count, Worst(_all), HasReport)
            {
                Selected = _section == AllSections
            });

            // A check with no group goes under "Прочее". Groups are ordered by their smallest
            // check Order: a group holding Orders 5 and 30 comes before a group holding only 10.
            foreach (string group in all.Select(c => c.Meta.Group ?? "Прочее").Distinct()
                     .OrderBy(g => all.Where(c => (c.Meta.Group ?? "Прочее") == g).Min(c => c.Meta.Order)))
            {
                string name = group;
                // Check rows are ordered by Order. Each carries its enabled flag from settings and
                // the number of findings that share its check id.
                List<CheckRow> checks = all.Where(c => (c.Meta.Group ?? "Прочее") == name)
                    .OrderBy(c => c.Meta.Order)
                    .Select(c => new CheckRow(c, settings.IsEnabled(c.Meta.Id), _all.Count(r => r.CheckId == c.Meta.Id)))
                    .ToList();
                // The group counter and its colour come from the findings whose Group equals this
                // group name.
                List<FindingRow> rows = _all.Where(r => r.Group == name).ToList();

                _groups.Add(new GroupRow(name, checks, rows.Count, Worst(rows), HasReport)
                {
                    Selected = _section == name,
                    Expanded = _openGroups.Contains(name)
                });
            }

            // The header reads "enabled sections of all sections · enabled check count".
            // SaveSelection recomputes the same text.
            int count = settings.FamilyCheckIds().Count;
            int groupCount = _groups.Count(g => !g.IsAll);
            int groupEnabled = _groups.Count(g => !g.IsAll && g.Enabled);
            ChecksOfText.Text = $"{groupEnabled} из {groupCount} разделов · {count}";
        }

        /// <summary>Самая острая находка группы — по ней красим счётчик.</summary>
        private static Severity? Worst(IEnumerable<FindingRow> rows)
        {
            // The rows are materialised once because they may be enumerated three times below.
            List<FindingRow> list = rows.ToList();
            // An empty group returns null so its counter stays uncoloured. Otherwise the worst
            // severity wins: Error, then Warning, then Info.
            if (list.Count == 0) { return null; }
            if (list.Any(r => r.Finding.Severity == Severity.Error)) { return Severity.Error; }
            if (list.Any(r => r.Finding.Severity == Severity.Warning)) { return Severity.Warning; }
            return Severity.Info;
        }

        private void UpdateRunButton()
        {
            // The label shows how many checks are enabled. The button is disabled when that count
            // is zero or a run is in progress.
            int count = AuditSettings.Current.FamilyCheckIds().Count;
            RunButton.Content = (HasReport ? "Проверить заново · " : "Проверить · ") + count;
            RunButton.IsEnabled = count > 0 && !_running;

            if (count == 0)
            {
                RunHint.Text = "Не выбрано ни одной проверки — гонять нечего.";
                return;
            }
            if (HasReport)
            {
                // The age is truncated to whole minutes: a run 150 seconds ago shows "2 мин
                // назад", and anything under a minute shows "только что".
                string took = Plurals.Seconds(_report.Duration.TotalSeconds);
                TimeSpan ago = DateTime.Now - _report.Started;
                RunHint.Text = ago.TotalMinutes < 1
                    ? "последний прогон " + took + " · только что"
                    : $"последний прогон {took} · {(int)ago.TotalMinutes} мин назад";
            }
            else
            {
                // Before the first run, the hint warns only when an enabled group is marked Slow.
                bool slow = _groups.Any(g => g.Slow && g.Enabled);
                RunHint.Text = slow ? "среди выбранного есть флекс — он идёт дольше, прогон можно прервать" : string.Empty;
            }
        }

        private void ApplyFilter()
        {
            _list.Clear();

            // Without a report, the window shows the placeholder and clears the title and counter.
            // The bottom bar is still updated so the fix-all button is disabled.
            if (!HasReport)
            {
                ShowEmpty("→", "AccentTint", "Accent", "Ещё не проверяли",
                    "Слева — что будет проверено. Нажми «Проверить», и находки появятся здесь. Автотестер ничего не меняет в семействе, пока ты сам не нажмёшь «Исправить».");
                ListTitle.Text = "Все находки";
                ShownText.Text = string.Empty;
                UpdateBottomBar();
                return;
            }

            // Four filters are combined: the severity checkboxes, the selected section,
            // fixable-only and the search text. If no severity box is checked, nothing is shown.
            string query = SearchBox.Text;
            bool onlyFix = FixableOnly.IsChecked == true;
            HashSet<Severity> allowed = new HashSet<Severity>();
            if (ErrFilter.IsChecked == true) { allowed.Add(Severity.Error); }
            if (WarnFilter.IsChecked == true) { allowed.Add(Severity.Warning); }
            if (InfoFilter.IsChecked == true) { allowed.Add(Severity.Info); }

            List<FindingRow> visible = _all
                .Where(r => allowed.Contains(r.Finding.Severity))
                .Where(r => _section == AllSections || r.Group == _section)
                .Where(r => !onlyFix || r.Fixable)
                .Where(r => r.Matches(query))
                .ToList();

            List<FindingGroupRow> groups = BuildGroups(visible);

            // Sections are ordered by their highest Severity value, then by name in the current
            // culture. Rows inside a section are ordered the same way by check title.
            foreach (IGrouping<string, FindingGroupRow> section in groups.GroupBy(g => g.Group)
                     .OrderByDescending(s => s.Max(g => g.Severity))
                     .ThenBy(s => s.Key, StringComparer.CurrentCulture))
            {
                // A section header comes before its rows. Its count sums the row counts, so a
                // merged row of three findings adds three.
                _list.Add(new SectionRow(section.Key, section.Sum(g => g.Count), section.Max(g => g.Severity)));

                foreach (FindingGroupRow row in section.OrderByDescending(g => g.Severity)
                         .ThenBy(g => g.CheckTitle, StringComparer.CurrentCulture))
                {
                    _list.Add(row);
                }
            }

            ListTitle.Text = _section == AllSections ? "Все находки" : _section;
            // The counter text reports the visible findings and the number of display rows. When
            // findings are merged, the number of rows can be smaller.
            ShownText.Text = " · " + Plurals.Findings(visible.Count) + " в " + Plurals.Groups(groups.Count);

            if (visible.Count == 0)
            {
                // «Замечаний нет» показываем только когда их нет вовсе, а не когда
                // просто ничего не подходит под фильтр, — иначе экран врёт.
                if (_all.Count == 0)
                {
                    ShowEmpty("✓", "OkTint", "SevOk", "Замечаний нет",
                        $"{_report.ChecksRun} проверок за " + Plurals.Seconds(_report.Duration.TotalSeconds) + ". Семейство соответствует правилам автотестера.");
                }
                else
                {
                    ShowEmpty("∅", "InfoTint", "SevInfo", "Ничего не подошло", "Под текущий фильтр находок нет. Сбрось поиск или выбери «Все находки» слева.");
                }
            }
            else
            {
                EmptyPanel.Visibility = Visibility.Collapsed;
                FindingsList.Visibility = Visibility.Visible;
            }

            UpdateBottomBar();
        }

        /// <summary>
        /// «Есть одинаковые» склеивает строки одной проверки с одинаковым текстом в одну запись.
        /// </summary>
        private List<FindingGroupRow> BuildGroups(List<FindingRow> rows)
        {
            // With GroupSame off, each finding becomes its own row. With it on, findings are
            // merged by check id plus message, so the same text from two different checks stays in
            // two rows.
            bool separate = !(GroupSame.IsChecked == true);
            List<FindingGroupRow> groups = separate
                ? rows.Select(r => new FindingGroupRow(r.CheckId, r.Finding.CheckTitle, r.Message, new[] { r })).ToList()
                : rows.GroupBy(r => r.CheckId + "\n" + r.Message)
                    .Select(g => new FindingGroupRow(g.First().CheckId, g.First().Finding.CheckTitle, g.First().Message, g))
                    .ToList();

            if (!separate)
            {
                // Only merged rows get their expansion restored from _openFindings.
                foreach (FindingGroupRow group in groups) { group.Expanded = _openFindings.Contains(group.Key); }
            }
            return groups;
        }

        private void ShowEmpty(string glyph, string tintKey, string inkKey, string title, string text)
        {
            EmptyGlyph.Text = glyph;
            // Brushes are looked up by key on every call, so Theme_Changed picks up new colours by
            // calling ApplyFilter.
            EmptyIcon.Background = BrasanixTheme.Brush(Resources, tintKey);
            EmptyGlyph.Foreground = BrasanixTheme.Brush(Resources, inkKey);
            EmptyTitle.Text = title;
            EmptyText.Text = text;
            EmptyPanel.Visibility = Visibility.Visible;
            FindingsList.Visibility = Visibility.Collapsed;
        }

        private void UpdateBottomBar()
        {
            // The fix-all label counts actionable findings across the whole report and ignores the
            // right-panel filters.
            List<FindingRow> fixable = _all.Where(r => r.Actionable).ToList();
            int checks = fixable.Select(r => r.CheckId).Distinct().Count();

            FixAllButton.IsEnabled = fixable.Count > 0;
            FixAllButton.Content = fixable.Count == 0
                ? "Исправить всё"
                : "Исправить всё — " + Plurals.Findings(fixable.Count) + " в " + Plurals.Groups(checks);

            // The tip line is empty until a report exists.
            if (!HasReport) { TipText.Text = string.Empty; return; }

            // Example output: "2 останутся: их автотестер чинить не умеет · отменяется через
            // Ctrl+Z · упавших проверок: 1".
            int notFixable = _all.Count(r => !r.Fixable);
            List<string> notes = new List<string>();
            if (notFixable > 0) { notes.Add($"{notFixable} останутся: их автотестер чинить не умеет"); }
            if (fixable.Count > 0) { notes.Add("отменяется через Ctrl+Z"); }
            if (_report.Failures.Count > 0) { notes.Add("упавших проверок: " + _report.Failures.Count); }
            TipText.Text = string.Join(" · ", notes);
        }

        // ------------------------------------------------------------------ События

        private void GroupToggle_Click(object sender, RoutedEventArgs e)
        {
            // The toggle's bound state has already changed, and this handler only persists it
            // through SaveSelection.
            if (!((sender as FrameworkElement)?.Tag is GroupRow)) { return; }
            SaveSelection();
        }

        private void Group_Click(object sender, MouseButtonEventArgs e)
        {
            GroupRow row = (sender as FrameworkElement)?.Tag as GroupRow;
            if (row == null) { return; }

            // Selecting a section updates the highlight on every group row and rebuilds the
            // findings list.
            _section = row.IsAll ? AllSections : row.Name;
            foreach (GroupRow g in _groups) { g.Selected = g.IsAll ? _section == AllSections : g.Name == _section; }
            ApplyFilter();
        }

        private void GroupExpand_Click(object sender, MouseButtonEventArgs e)
        {
            GroupRow group = (sender as FrameworkElement)?.Tag as GroupRow;
            if (group == null) { return; }

            group.Expanded = !group.Expanded;
            // The expansion is recorded in _openGroups so it survives the FillGroups rebuild after
            // a run or a settings change.
            if (group.Expanded) { _openGroups.Add(group.Name); } else { _openGroups.Remove(group.Name); }
        }

        private void Check_Toggle(object sender, RoutedEventArgs e)
        {
            CheckRow row = (sender as FrameworkElement)?.Tag as CheckRow;
            if (row == null) { return; }

            // Each group that owns the toggled check is refreshed so its aggregate state follows
            // the change before the save.
            foreach (GroupRow group in _groups.Where(g => g.Checks.Contains(row))) { group.Refresh(); }
            SaveSelection();
        }

        private void SelectAll_Click(object sender, RoutedEventArgs e)
        {
            SetAllGroups(true);
        }

        private void SelectNone_Click(object sender, RoutedEventArgs e)
        {
            SetAllGroups(false);
        }

        private void SetAllGroups(bool enabled)
        {
            // Only real sections change. The all-findings row has no checks of its own.
            foreach (GroupRow group in _groups.Where(g => !g.IsAll)) { group.AllEnabled = enabled; }
            SaveSelection();
        }

        private void SaveSelection()
        {
            AuditSettings settings = AuditSettings.Current;
            // Each check row's Enabled value is written into the shared settings before saving. If
            // Save throws, the user sees a message and the in-memory values are kept.
            foreach (CheckRow row in _groups.Where(g => !g.IsAll).SelectMany(g => g.Checks))
            {
                settings.SetEnabled(row.Id, row.Enabled);
            }

            try { settings.Save(); }
            catch (Exception ex) { Say("Настройки не сохранились", ex.Message); }

            // After saving, all group rows, the section header text and the run button are
            // recomputed from the updated settings.
            foreach (GroupRow group in _groups) { group.Refresh(); }

            int groupCount = _groups.Count(g => !g.IsAll);
            int groupActive = _groups.Count(g => !g.IsAll && g.Enabled);
            ChecksOfText.Text = $"{groupActive} из {groupCount} разделов · {settings.FamilyCheckIds().Count}";
            UpdateRunButton();
        }

        /// <summary>
        /// Every filter click and every keystroke in the search box rebuilds the whole list.
        /// </summary>
        private void Filter_Click(object sender, RoutedEventArgs e) { ApplyFilter(); }
        private void Search_Changed(object sender, TextChangedEventArgs e) { ApplyFilter(); }

        private void FindingGroup_Click(object sender, MouseButtonEventArgs e)
        {
            FindingGroupRow group = (sender as FrameworkElement)?.Tag as FindingGroupRow;
            if (group == null) { return; }

            group.Expanded = !group.Expanded;
            // The key is recorded so BuildGroups keeps this row open across list rebuilds.
            if (group.Expanded) { _openFindings.Add(group.Key); } else { _openFindings.Remove(group.Key); }
        }

        private void Item_Check(object sender, RoutedEventArgs e)
        {
            // Ticking an item only refreshes the bottom bar.
            UpdateBottomBar();
        }

        private void ShowGroup_Click(object sender, RoutedEventArgs e)
        {
            FindingGroupRow group = (sender as FrameworkElement)?.Tag as FindingGroupRow;
            // Shows the first item in the group that can be shown. Show does nothing when there is
            // none.
            if (group != null) { Show(group.Items.FirstOrDefault(i => i.CanShow)); }
        }

        private void ShowOne_Click(object sender, RoutedEventArgs e)
        {
            FindingRow row = (sender as FrameworkElement)?.Tag as FindingRow;
            if (row != null) { Show(row); }
        }

        private void Show(FindingRow row)
        {
            // Show returns quietly when there is no target, the target cannot be shown in the
            // model, or no document is active.
            ElementRef target = row?.Finding.Target;
            if (target == null || !target.CanShowInModel) { return; }

            UIDocument document = _uiApp?.ActiveUIDocument;
            if (document == null) { return; }

            try
            {
                // Selects the element and zooms to it. A failure, such as an id missing from the
                // active document, is logged and reported to the user.
                List<ElementId> ids = new List<ElementId> { RevitHelpers.ToElementId(target.ElementId) };
                document.Selection.SetElementIds(ids);
                document.ShowElements(ids);
            }
            catch (Exception ex)
            {
                BrasanixLog.Write("audit: показать не вышло: " + ex.Message);
                Say("Не получилось", "Элемент не найден в текущем документе: " + ex.Message);
            }
        }

        // ------------------------------------------------------------------ Исправить

        private void FixGroup_Click(object sender, RoutedEventArgs e)
        {
            FindingGroupRow group = (sender as FrameworkElement)?.Tag as FindingGroupRow;
            // Only items that are both actionable and ticked are passed to Fix.
            if (group != null) { Fix(group.Items.Where(i => i.Actionable && i.Checked).ToList()); }
        }

        private void FixAll_Click(object sender, RoutedEventArgs e)
        {
            Fix(_all.Where(r => r.Actionable && r.Checked).ToList());
        }

        private void Fix(IList<FindingRow> rows)
        {
            // A null list is treated as empty, and the rows are filtered to actionable ones again.
            List<FindingRow> candidates = (rows ?? Array.Empty<FindingRow>()).Where(r => r.Actionable).ToList();
            if (candidates.Count == 0)
            {
                Say("Исправлять нечего", "Среди отмеченных находок нет ни одной с готовым исправлением.");
                return;
            }

            // Перед правкой модели — окно с тем, что изменится.
            StringBuilder summary = new StringBuilder();
            // The summary is grouped by fix title and lists at most 8 objects per fix. With 11
            // objects it shows 8 names and "…и ещё 3".
            foreach (IGrouping<string, FindingRow> group in candidates.GroupBy(r => r.FixTitle))
            {
                summary.AppendLine($"{group.Key} — {Plurals.Objects(group.Count())}:");
                foreach (FindingRow row in group.Take(8)) { summary.AppendLine("    " + row.Object); }
                int rest = group.Count() - 8;
                if (rest > 0) { summary.AppendLine($"    …и ещё {rest}"); }
                summary.AppendLine();
            }
            summary.Append("Семейство изменится. Отменить можно через Ctrl+Z по каждому исправлению.");

            // The dialog defaults to No, and declining leaves the family untouched.
            if (!Ask("Исправить " + Plurals.Findings(candidates.Count) + "?", summary.ToString()))
            {
                return;
            }

            FixReport report;
            try
            {
                report = new FixRunner(_uiApp).Apply(candidates.Select(r => r.Finding).ToList(), null);
            }
            catch (Exception ex)
            {
                BrasanixLog.Write("audit: исправление упало: " + ex);
                Say("Исправление не удалось", ex.Message);
                return;
            }

            // Every candidate is marked FixedNow when at least one fix succeeded. The findings
            // list is not rebuilt, so the final message asks the user to run the checks again.
            if (report.Fixed > 0)
            {
                foreach (FindingRow row in candidates) { row.FixedNow = true; }

                // Паспорт берём заново: исправление могло поменять счётчики семейства.
                if (_restats != null) { _stats = _restats() ?? _stats; }
                FillPassport();

                UpdateBottomBar();
            }

            // The summary text is followed by up to 10 distinct notes from the fix report.
            string text = report.Summary();
            if (report.Notes.Count > 0)
            {
                text += "\n\n" + string.Join("\n", report.Notes.Distinct().Take(10));
            }
            text += "\n\nНажми «Проверить заново», чтобы увидеть, что осталось.";
            Say("Готово", text);
        }

        // ------------------------------------------------------------------ Прогон

        private void Run_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing when no run delegate was supplied or a run is already in progress.
            if (_run == null || _running) { return; }

            _running = true;
            // The cancel flag is reset before each run, so an earlier cancel does not stop this
            // one.
            IsCanceled = false;
            ProgressPanel.Visibility = Visibility.Visible;
            CancelButton.IsEnabled = true;
            ProgressText.Text = "Подготовка…";
            SetBar(0);
            RunButton.IsEnabled = false;

            try
            {
                // The run is synchronous on the UI thread. It only updates the screen through
                // Report, which processes the queue, and it sees a cancel request through
                // IsCanceled.
                CheckReport report = _run(this);
                // A null report keeps the previous report. The card is refreshed only when a new
                // report arrives.
                if (report != null)
                {
                    _report = report;
                    if (_restats != null) { _stats = _restats() ?? _stats; }
                }
            }
            catch (BrasanixRunException ex)
            {
                Say("Проверить не получилось", ex.Message);
            }
            catch (Exception ex)
            {
                BrasanixLog.Write("audit: прогон упал: " + ex);
                Say("Проверить не получилось", ex.Message);
            }
            finally
            {
                _running = false;
                ProgressPanel.Visibility = Visibility.Collapsed;
                // The finally block always clears _running, hides the progress panel and reloads,
                // even after a failure.
                Load();
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Cancelling only sets the flag, and the current check finishes first. The button is
            // disabled so the request is sent once.
            IsCanceled = true;
            CancelButton.IsEnabled = false;
            ProgressText.Text = "Прерываю после текущей проверки…";
        }

        public bool IsCanceled { get; private set; }

        public void Report(string stage, int done, int total)
        {
            ProgressText.Text = stage ?? string.Empty;
            // The bar fraction is done divided by total: 3 of 12 gives 0.25. A total of zero gives
            // an empty bar.
            SetBar(total > 0 ? (double)done / total : 0);

            // Прогон крутится в этом же потоке: без прокачки очереди
            // панель прогресса не перерисовалась бы до конца прогона.
            try { Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Background); }
            catch { }
        }

        private void SetBar(double fraction)
        {
            // The fill width is the clamped fraction times the parent's actual width: 0.25 of 400
            // pixels is 100. Before layout the width is 0, so the bar stays empty.
            double width = (ProgressBarFill.Parent as FrameworkElement)?.ActualWidth ?? 0;
            ProgressBarFill.Width = width <= 0 ? 0 : Math.Max(0, Math.Min(1, fraction)) * width;
        }

        // ------------------------------------------------------------------ Прочее

        private void Settings_Click(object sender, RoutedEventArgs e)
        {
            // The dialog receives a clone of the settings. Cancelling therefore leaves the current
            // settings as they were, and Load runs only on OK.
            SettingsWindow window = new SettingsWindow(AuditSettings.Current.Clone()) { Owner = this };
            if (window.ShowDialog() != true) { return; }
            Load();
        }

        private void Theme_Changed(object sender, EventArgs e)
        {
            // Rebuilding the list resolves the empty-state brushes again from the new theme.
            ApplyFilter();
        }

        private void Close_Click(object sender, RoutedEventArgs e) { Close(); }

        private static void Say(string title, string text)
        {
            // Shows a Revit TaskDialog whose window title is prefixed with "Brasanix · ".
            new TaskDialog("Brasanix · " + title) { MainInstruction = title, MainContent = text }.Show();
        }

        private static bool Ask(string title, string text)
        {
            TaskDialog dialog = new TaskDialog("Brasanix · " + title)
            {
                MainInstruction = title,
                MainContent = text,
                CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No,
                DefaultButton = TaskDialogResult.No
            };
            // Only Yes returns true. No or closing the dialog returns false.
            return dialog.Show() == TaskDialogResult.Yes;
        }
    }
}
