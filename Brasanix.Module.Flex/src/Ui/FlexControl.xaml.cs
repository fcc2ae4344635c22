/*
 * Shows the active family document's parameters as editable rows in a docked pane and lets the
 * user change them live. Each edit, type switch, run or reset is posted to the queue as a callback
 * that takes a UIApplication, works on the document, reads a fresh FlexSnapshot and hands the
 * result back to the UI thread through OnUi. While the pane is visible a trial (_try) is open;
 * hiding the pane, switching type, resetting or changing settings writes the touched parameters
 * back to their file values. The _ours flag marks the panel's own document passes so MarkDirty
 * does not schedule a re-read for them. The _reloading flag keeps programmatic row updates from
 * being treated as user edits.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Brasanix.Core;
using Brasanix.Core.Ui;
using Brasanix.Module.Flex.Engine;

namespace Brasanix.Module.Flex.Ui
{
    /// <summary>
    ///     Окно флекса: тянешь размерные параметры семейства, геометрия перестраивается сразу.
    ///
    ///     Пока панель открыта, правки идут пробой: скрыли панель — значения вернулись как в файле.
    ///     Кнопка «Записать в типоразмер» делает значения исходными и перезагружает семейство в проект.
    /// </summary>
    public partial class FlexControl : UserControl
    {
        /// <summary>
        /// Set by Attach and cleared by Shutdown; FamilyDocument and the settings dialog owner read
        /// the active document and window from it.
        /// </summary>
        private UIApplication _app;
        /// <summary>
        /// The only route to the document; after Shutdown it is null, and most handlers then return
        /// without doing anything.
        /// </summary>
        private FlexQueue _queue;
        /// <summary>
        /// Hand-set frames for the current family, looked up by family name in Load; null when
        /// FlexConfig.Current.Remember is off, and then OnBoundsEdited stores nothing.
        /// </summary>
        private BoundsStore _bounds;
        /// <summary>
        /// Raised and lowered by Working; PickType, the run buttons, Main_Click and Bound_Click
        /// ignore clicks while it is true, so only one long pass is started from the panel at a
        /// time.
        /// </summary>
        private bool _busy;
        private bool _reloading;                    // перечитка — не правка, брошенный бегунок молчит
        private bool _ours;                         // свои проходы с семейством — не повод перечитывать окно
        private bool _dragging;                     // идёт перетаскивание: тянем, менять не спешим
        /// <summary>
        /// Pane visibility seen by the previous Tick; only a change from true to false calls
        /// PaneHidden.
        /// </summary>
        private bool _shown;
        /// <summary>
        /// Created on first use in HideNoteLater and reused for every later note.
        /// </summary>
        private DispatcherTimer _noteTimer;

        /// <summary>
        /// Flat list bound to Rows, mixing GroupRow headers, ParamRow and FormulaRow entries and a
        /// NoteRow, so the element type is object.
        /// </summary>
        private readonly ObservableCollection<object> _rows = new ObservableCollection<object>();
        /// <summary>
        /// Subset of _types that matches the type search text; this is what TypeList shows, while
        /// _types keeps every type.
        /// </summary>
        private readonly ObservableCollection<TypeItem> _shownTypes = new ObservableCollection<TypeItem>();
        private readonly List<TypeItem> _types = new List<TypeItem>();
        /// <summary>
        /// Titles of collapsed groups. Rebuild, Reload and Load never clear it, so a group with the
        /// same title stays collapsed after switching type or family.
        /// </summary>
        private readonly HashSet<string> _closed = new HashSet<string>(StringComparer.CurrentCulture);
        /// <summary>
        /// Index in _rows of each parameter group header, in display order, filled by Rebuild and
        /// read by List_Scroll for the sticky header. The formula group header is never added here.
        /// </summary>
        private readonly List<int> _groupAt = new List<int>();

        /// <summary>
        /// Holds whether a trial is open and the document key it belongs to; Sync and
        /// DocumentClosing compare that key with the current one.
        /// </summary>
        private readonly FlexSession _try = new FlexSession();
        /// <summary>
        /// Time of the last Tick that did work; Tick uses it to skip Idling calls that come sooner
        /// than 250 ms apart.
        /// </summary>
        private DateTime _ticked = DateTime.MinValue;
        /// <summary>
        /// Set by a second click on a row that is still searching; the cancel callback passed to
        /// BoundarySearch.Run reads it.
        /// </summary>
        private bool _cancelBound;
        private bool _heavy;                        // бегунок тянется с задержкой: применения копятся
        private int _fast;                          // столько быстрых подряд — связь опять тёплая
        /// <summary>
        /// Slowest apply time from the last pass, repeated in the status line while edits wait for
        /// release.
        /// </summary>
        private long _lastMs;

        /// <summary>
        /// Last snapshot read from the document; ParamWrite.Apply, ParamWrite.Restore and the runs
        /// take parameter metadata from here, so it is replaced after every pass that reads the
        /// family again.
        /// </summary>
        private FlexSnapshot _snapshot = new FlexSnapshot();
        private List<ParamRow> _params = new List<ParamRow>();
        private List<FormulaRow> _formulas = new List<FormulaRow>();
        /// <summary>
        /// Identity of the family the panel is built for, in the form returned by KeyOf. Sync
        /// rebuilds only when this differs, so setting it to empty forces the next Sync to rebuild.
        /// </summary>
        private string _key = string.Empty;
        /// <summary>
        /// Trimmed text of the parameter search box; Fits matches it case-insensitively against row
        /// names.
        /// </summary>
        private string _query = string.Empty;
        /// <summary>
        /// Current kind filter; Load chooses Dim for families with more than 60 parameters and All
        /// otherwise.
        /// </summary>
        private FlexKinds _kinds = FlexKinds.All;
        private bool _formulasOpen;                 // формулы свёрнуты, пока их не раскроют
        private ParamRow _picked;                   // что подсвечено под рамкой
        private string _typeGoing;                  // типоразмер, на который идёт переключение
        private string _typeNext;                   // выбранный, пока переключение ещё шло

        /// <summary>
        /// Dim keeps dimensional parameters, Bool keeps yes/no parameters, All keeps everything;
        /// the formula group is filtered by the same setting.
        /// </summary>
        private enum FlexKinds { Dim, Bool, All }

        private const int SearchFromTypes = 9;      // меньше — фильтр по имени занимает место зря
        /// <summary>
        /// An apply slower than this many milliseconds switches to applying edits only when the
        /// slider is released.
        /// </summary>
        private const long HeavyMs = 300;
        /// <summary>
        /// Number of fast applies in a row that switches back to applying edits at once.
        /// </summary>
        private const int FastInARow = 3;

        public FlexControl()
        {
            // The two collections are bound once here; the rest of the code only clears and
            // refills them, so the bindings never need to be reset.
            InitializeComponent();
            Rows.ItemsSource = _rows;
            TypeList.ItemsSource = _shownTypes;
        }

        /// <summary>
        /// Attach and UseQueue only store their arguments; Sync and all queued work need both to be
        /// set first.
        /// </summary>
        public void Attach(UIApplication app) => _app = app;
        public void UseQueue(FlexQueue queue) => _queue = queue;

        /// <summary>
        ///     Сменился семейный документ — собрать панель заново. Тот же документ панель не пересобирает.
        /// </summary>
        public void Sync()
        {
            // Sync can be called from outside the panel's thread; it then re-posts itself to the
            // dispatcher and returns at once.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke((Action)Sync);
                return;
            }

            try
            {
                var doc = FamilyDocument();
                // When there is no family document the key is empty. Before anything has been
                // built _key is also empty, so Sync returns here without calling Load.
                var key = KeyOf(doc);
                // Same family as before: rows, filters and the trial stay as they are.
                if (key == _key) return;
                // К другому семейству — пробу оставлять нельзя: незаметный ход назад в чужом файле хуже,
                // чем перетянутый размер в своём.
                if (_try.Open && !string.Equals(_try.Document, key, StringComparison.Ordinal)) _try.Drop();

                // The key is stored before Load, so if Load throws, the next Sync with the same
                // document does not try again.
                _key = key;
                // With no family document, hasFamily is false and Load switches the pane to its
                // empty state.
                Load(doc != null, FlexSnapshot.Read(doc));
            }
            catch (Exception e)
            {
                BrasanixLog.Write("flex: панель не пересобралась — " + e.Message);
            }
        }

        /// <summary>
        ///     Семейство поменяли не из панели — перечитать его в проходе очереди и обновить строки.
        ///     Свои проходы панели сюда не ведут.
        /// </summary>
        public void MarkDirty()
        {
            var queue = _queue;
            // Changes made by the panel's own passes run with _ours set and are ignored here;
            // changes made anywhere else queue a re-read.
            if (_ours || queue == null) return;

            // The document is read inside the queued pass and only the resulting snapshot is
            // handed to the UI thread.
            queue.PostRefresh(delegate(UIApplication app)
            {
                var doc = app?.ActiveUIDocument?.Document;
                // If the active document is a project or nothing is open, the refresh is dropped
                // without touching the panel.
                if (doc == null || !doc.IsFamilyDocument) return;        // окно сейчас не про семейство

                var fresh = FlexSnapshot.Read(doc);
                OnUi(delegate { Reload(fresh); });
            });
        }

        /// <summary>
        ///     Перечитка, а не пересборка: свёрнутые группы, фильтр, выбранный параметр и прокрутка остаются.
        ///     Поменялся сам набор параметров, формул или типоразмеров — тогда пересборка.
        /// </summary>
        private void Reload(FlexSnapshot fresh)
        {
            // Applies a snapshot read after an outside change. When the set of parameters,
            // formulas or types has changed, it falls back to a full Load; otherwise it refreshes
            // the existing rows in place.
            if (fresh == null) return;
            if (StructureChanged(fresh)) { Load(true, fresh); return; }

            // Row updates fire Touched and Edited; with _reloading set, OnRowTouched and
            // OnRowEdited return, so updating rows from the document does not queue writes back to
            // it.
            _reloading = true;
            try
            {
                _snapshot = fresh;

                // Rows are matched by exact name; StructureChanged has already checked that every
                // fresh name is among the current rows.
                var byName = fresh.Params.ToDictionary(p => p.Name, p => p, StringComparer.Ordinal);
                foreach (var row in _params)
                    if (byName.TryGetValue(row.Name, out var meta)) row.Reload(meta);

                var byFormula = fresh.Formulas.ToDictionary(p => p.Name, p => p, StringComparer.Ordinal);
                foreach (var row in _formulas)
                    if (byFormula.TryGetValue(row.Name, out var meta)) row.Update(meta);

                SyncTypes(fresh);
            }
            finally { _reloading = false; }

            // Called after the flag is lowered, so the changed badge and the Reset and Main
            // buttons reflect the updated rows.
            ShowChanged();
        }

        /// <summary>
        ///     Изменилось, что строить: пошли другие параметры, формулы или типоразмеры. Перечитка такого
        ///     вида не выдержала бы — группы, фильтры и контролы перевязаны к перечню, что был в руках.
        /// </summary>
        private bool StructureChanged(FlexSnapshot fresh)
        {
            // Cheap count checks first. For names, the code checks that every fresh name is known:
            // old {A, B} against fresh {A, C} has equal counts, but C is unknown, so a rebuild
            // follows.
            if (fresh.Params.Count != _params.Count) return true;
            if (fresh.Formulas.Count != _formulas.Count) return true;
            // Types are compared by count and by name. A renamed type leads to a full rebuild.
            if (fresh.Types.Count != _types.Count) return true;
            var typeNames = new HashSet<string>(_types.Select(t => t.Name), StringComparer.Ordinal);
            if (fresh.Types.Any(n => !typeNames.Contains(n))) return true;

            var names = new HashSet<string>(_params.Select(r => r.Name), StringComparer.Ordinal);
            if (fresh.Params.Any(p => !names.Contains(p.Name))) return true;

            var formulas = new HashSet<string>(_formulas.Select(r => r.Name), StringComparer.Ordinal);
            return fresh.Formulas.Any(p => !formulas.Contains(p.Name));
        }

        /// <summary>Текущий типоразмер сменили извне — список перерисовывается, только если что-то поменялось.</summary>
        private void SyncTypes(FlexSnapshot fresh)
        {
            // Only the Current flag of each type can change here. For example, if the current type
            // is switched from S to M outside the panel, two flags flip and the type list is
            // redrawn; if no flag changes, ShowTypes is skipped.
            var changed = false;
            foreach (var t in _types)
            {
                var current = t.Name == fresh.CurrentType;
                if (t.Current == current) continue;
                t.Current = current;
                changed = true;
            }

            if (changed) ShowTypes();
        }

        /// <summary>
        ///     Семейство закрывается — проба переживать его не должна. Снимается только проба этого документа.
        /// </summary>
        public void DocumentClosing(string key)
        {
            // Called with the key of the closing document. The trial is dropped only when it
            // belongs to that document; a trial on another open family is left alone.
            if (!_try.Open) return;
            if (!string.Equals(_try.Document, key, StringComparison.Ordinal)) return;
            _try.Drop();
        }

        /// <summary>
        ///     На каждом Idling проверяем, видна ли панель. Скрыли — возвращаем семейство как в файле;
        ///     показали — начинаем пробу.
        /// </summary>
        public void Tick(UIApplication app)
        {
            // Called on Revit Idling. It tracks the pane's visibility and starts or ends the trial
            // when that visibility changes.
            if (app == null) return;

            // Idling приходит часто — проверять чаще раза в 250 мс незачем.
            if ((DateTime.UtcNow - _ticked).TotalMilliseconds < 250) return;
            // Recorded before the pane check, so a failed check also waits the full 250 ms before
            // trying again.
            _ticked = DateTime.UtcNow;

            bool shown;
            // If asking for the pane throws, the tick is skipped and _shown keeps its old value.
            try { shown = app.GetDockablePane(FlexModule.PaneId)?.IsShown() == true; }
            catch (Exception) { return; }

            // On the tick where the pane disappears, the code rolls back and returns, so a new
            // trial cannot start on the same tick.
            if (_shown && !shown) { _shown = false; PaneHidden(app); return; }
            _shown = shown;
            // A trial starts only while the pane is visible, no trial is open and the family has
            // at least one parameter row.
            if (!shown || _try.Open || _params.Count == 0) return;

            // StartTry works on the document, so it runs as the panel's own pass.
            _ours = true;
            try { StartTry(app); }
            finally { _ours = false; }
        }

        private void PaneHidden(UIApplication app)
        {
            // With no trial open, there are no trial values to return.
            if (!_try.Open) return;

            _ours = true;
            try
            {
                // RollBackTry writes the file values into the document, and then Forget clears the
                // trial marks on the rows. If the rollback throws, the error is logged and the
                // rows keep their marks.
                RollBackTry(app);
                Forget();
            }
            catch (Exception e) { BrasanixLog.Write("flex: пробу не вернуть при скрытии — " + e.Message); }
            finally { _ours = false; }
        }

        /// <summary>
        ///     Значения вернулись к файлу — признаки проб и поиска границ у строк больше не действуют.
        /// </summary>
        private void Forget()
        {
            // The document already holds the file values, so each row is reset with _reloading
            // set; this keeps the resets from being queued as new edits.
            _reloading = true;
            try
            {
                foreach (var row in _params)
                {
                    row.Restore();
                    row.IsBroken = false;
                    row.IsWaiting = false;
                    if (row is DimRow d)
                    {
                        d.HasApplied = false;
                        d.HasBreak = false;
                        d.HasZone = false;
                        d.CanRestore = false;
                        d.Message = string.Empty;
                        d.Tone = string.Empty;
                    }
                }
            }
            finally { _reloading = false; }

            // Updates the changed badge and the Reset and Main buttons after the rows are reset.
            ShowChanged();
        }

        public void Shutdown()
        {
            // The drop runs with _ours set, so any outside-change handling that checks the flag
            // ignores it. A failure is only logged, because unloading must continue.
            _ours = true;                           // ход назад в файле — не повод панели перечитаться
            try
            {
                if (_try.Open) _try.Drop();
            }
            catch (Exception e) { BrasanixLog.Write("flex: пробу не закрыть при выгрузке — " + e.Message); }
            finally { _ours = false; }

            _app = null;
            _queue = null;
            // An empty key means the next Sync, after Attach and UseQueue are set again, rebuilds
            // from scratch.
            _key = string.Empty;
        }

        private Document FamilyDocument()
        {
            // A project document counts as no document: the pane shows nothing for it.
            var doc = _app?.ActiveUIDocument?.Document;
            return doc != null && doc.IsFamilyDocument ? doc : null;
        }

        private static string KeyOf(Document doc)
        {
            // A saved family is keyed by its full path and an unsaved one by its title. For
            // example, a family saved as D.rfa gives "path:" followed by that path, and an unsaved
            // one titled Family1 gives "title:Family1"; null gives the empty key.
            if (doc == null) return string.Empty;
            var path = doc.PathName;
            return !string.IsNullOrEmpty(path) ? "path:" + path : "title:" + doc.Title;
        }

        private void Load(bool hasFamily, FlexSnapshot snapshot)
        {
            // Builds everything from a snapshot, throwing away the current rows, selection and
            // slow-apply state. It is used for a new family, a type switch, a structural change
            // and a settings change.
            _snapshot = snapshot ?? new FlexSnapshot();
            _picked = null;
            _heavy = false;
            _fast = 0;
            // Values still waiting from the previous family's rows would be applied to the new
            // document by name, so they are discarded first.
            _queue?.DropWanted();               // хвост бегунков старого семейства — в новое ему не вчитывать
            _params = _snapshot.Params
                .Select(MakeRow).Where(r => r != null).ToList();

            // Frames are remembered per family name, so two files with the same family name share
            // one set of stored frames.
            _bounds = FlexConfig.Current.Remember ? BoundsStore.For(_snapshot.FamilyName) : null;
            foreach (var row in _params)
            {
                row.Touched = OnRowTouched;
                row.Edited = OnRowEdited;
                // Saved frames are applied before BoundsEdited is attached, so restoring them does
                // not save them again through OnBoundsEdited.
                if (row is DimRow d && _bounds != null && _bounds.TryGet(d.Name, out var lo, out var hi)) d.SetBounds(lo, hi);
                if (row is DimRow dim) dim.BoundsEdited = OnBoundsEdited;
            }

            _formulas = _snapshot.Formulas.Select(p => new FormulaRow(p)).ToList();

            // The types are rebuilt from the snapshot, and the one named CurrentType is marked
            // current.
            _types.Clear();
            foreach (var name in _snapshot.Types)
                _types.Add(new TypeItem(name) { Current = name == _snapshot.CurrentType });

            // With no family the rows and types are still built from the snapshot, but only the
            // placeholder is shown and both bound collections are emptied.
            if (!hasFamily)
            {
                NoDoc.Visibility = Visibility.Visible;
                Body.Visibility = Visibility.Collapsed;
                _rows.Clear();
                _shownTypes.Clear();
                return;
            }

            NoDoc.Visibility = Visibility.Collapsed;
            Body.Visibility = Visibility.Visible;

            FamName.Text = _snapshot.FamilyName;
            // The tooltip shows the file path, or the family name with .rfa when the family has no
            // path, followed by the category on a second line.
            FamName.ToolTip = (_snapshot.Path.Length > 0 ? _snapshot.Path : _snapshot.FamilyName + ".rfa")
                              + Environment.NewLine + _snapshot.Category;

            // For example, a family with 75 parameters opens with only dimensional rows listed,
            // while one with 40 opens with all of them.
            _kinds = _params.Count > 60 ? FlexKinds.Dim : FlexKinds.All;
            SyncFilterChrome();
            ShowTypes();
            ShowChanged();

            Status("ok", "готов: параметров " + _params.Count + ", типоразмеров " + _types.Count);
            // Rebuild comes after ShowTypes and ShowChanged, so the list is filled with the filter
            // chosen above.
            Rebuild();

            ShowMainButton();
        }

        private void ShowChanged()
        {
            // Counts rows whose value differs from the file value. For example, 3 such rows give
            // "изменено 3" in accent colours; 0 disables both Reset and the write button, since
            // there is nothing to return or write.
            var changed = _params.Count(r => r.Differs);
            var on = changed > 0;
            ChangedText.Text = on ? "изменено " + changed : "без изменений";
            ChangedText.Foreground = BrasanixTheme.Brush(Resources, on ? "Accent" : "Text3");
            ChangedBadge.Background = BrasanixTheme.Brush(Resources, on ? "AccentTint" : "Chip");
            ChangedBadge.BorderBrush = BrasanixTheme.Brush(Resources, on ? "AccentSoft" : "Border1");
            ChangedBadge.ToolTip = on ? "Параметров разошлось со значениями в файле: " + changed : "Значения такие же, как в файле семейства";
            ResetBtn.IsEnabled = on;
            MainBtn.IsEnabled = on;
        }

        // ------------------------------------------------------------------
        // Перетаскивание.
        // ------------------------------------------------------------------

        /// <summary>
        ///     Рамки, поставленные руками, помнятся между сессиями.
        /// </summary>
        private void OnBoundsEdited(DimRow row)
        {
            // Every hand edit of a frame is saved to storage at once, so a frame set just before
            // Revit closes is still remembered.
            if (_reloading || _bounds == null || row == null) return;
            _bounds.Set(row.Name, row.Lo, row.Hi);
            _bounds.Save();
        }

        private void OnRowTouched()
        {
            // Redraws only the changed badge; the document is written only through OnRowEdited.
            if (_reloading) return;         // свой же сброс бегунка — не правка
            ShowChanged();                  // геометрия подождёт до отпускания, число уже назвало своё
        }

        private void OnRowEdited(ParamRow row)
        {
            // Read-only rows, programmatic updates and a panel without a queue never reach the
            // document.
            if (_reloading || row == null || !row.Editable || _queue == null) return;

            if (row is DimRow drag) drag.HasApplied = true;
            row.IsWaiting = true;                   // ждёт, пока правку применят
            // The value is recorded under the row name and the row is marked as waiting;
            // ApplyWanted takes every recorded value in one pass.
            _queue.Want(row.Name, Wanted(row));

            // While applies are slow and a slider is being dragged, the value is only recorded;
            // Drag_End pushes it when the slider is released.
            if (_heavy && _dragging)
            {
                Status("warn", "перестроение " + _lastMs + " мс — применяю по отпусканию");
                return;
            }
            Push(row);
        }

        /// <summary>
        /// Converts a row to the value handed to ParamWrite.Apply: integer rows are sent as
        /// doubles, choice and text rows as their text, and an unknown row type as null.
        /// </summary>
        private static object Wanted(ParamRow row)
        {
            switch (row)
            {
                case DimRow d: return d.Value;
                case IntRow i: return (double)i.Value;
                case BoolRow b: return b.Flag;
                case ChoiceRow c: return c.Text;
                case TextRow t: return t.Text;
                default: return null;
            }
        }

        /// <summary>
        /// Shows the busy state and posts one apply pass. Pushes made before a pass runs can post
        /// several passes; a pass that takes nothing returns at once.
        /// </summary>
        private void Push(ParamRow row)
        {
            Status("busy", "перестраиваю: " + Shown(row));
            Working(true);
            _queue.Post(ApplyWanted);
        }

        private static string Shown(ParamRow row)
            => row is DimRow d ? d.Name + " = " + d.ValueText + (d.Unit.Length > 0 ? " " + d.Unit : string.Empty) : row.Name;

        /// <summary>
        /// Runs inside the queue pass. It writes all waiting values, redraws the view, reads the
        /// family again and hands the results and the fresh snapshot to Applied on the UI thread.
        /// </summary>
        private void ApplyWanted(UIApplication app)
        {
            _ours = true;
            try
            {
                var uiDoc = app?.ActiveUIDocument;
                var doc = uiDoc?.Document;
                // Values are taken before the document check, so when the family has closed they
                // are dropped and not applied later to another document.
                var taken = _queue.TakeWanted();
                if (taken.Count == 0) return;

                if (doc == null || !doc.IsFamilyDocument)
                {
                    OnUi(() => { Working(false); Status("warn", "семейство закрылось — значения не записаны"); });
                    return;
                }

                // Writes the waiting values using the metadata from the last snapshot and returns
                // one result per applied parameter.
                var done = ParamWrite.Apply(doc, _snapshot.Params, taken);

                // Без перерисовки вид показывал бы старую геометрию до следующего обновления.
                try { uiDoc.RefreshActiveView(); }
                catch (Exception e) { BrasanixLog.Write("flex: вид не обновился — " + e.Message); }

                // Read after the write, so formula rows show values recalculated from the new
                // dimensions.
                var fresh = FlexSnapshot.Read(doc);
                OnUi(() => Applied(done, fresh));
            }
            finally { _ours = false; }
        }

        /// <summary>
        /// Clears the waiting mark on each reported row and marks it as broken or as built. It then
        /// updates the slow-apply state and formulas and reports one result in the status line.
        /// </summary>
        private void Applied(List<ApplyResult> done, FlexSnapshot fresh)
        {
            Working(false);
            if (done == null || done.Count == 0) return;

            var byName = _params.ToDictionary(r => r.Name, r => r, StringComparer.Ordinal);
            // A broken result always replaces the reported one, while a successful one is kept
            // only if nothing has been chosen yet. For results A ok, B broken, C ok, B is
            // reported; for A ok and C ok, A is reported.
            ApplyResult reported = null;

            foreach (var result in done)
            {
                if (!byName.TryGetValue(result.Name, out var row)) continue;
                row.IsWaiting = false;
                if (result.Broken) { Break(row, result); reported = result; }
                else
                {
                    Fix(row, result);
                    if (reported == null) reported = result;
                }
            }

            // The slowest parameter in the pass decides whether later edits wait for slider
            // release.
            Threshold(done.Max(r => r.Milliseconds));
            RefreshFormulas(fresh);

            // Priority of the status text: a broken rebuild first, then changes in form
            // visibility, then timing, with the timing shown as a warning while applies are slow.
            if (reported != null && reported.Broken) Status("err", "геометрия не перестраивается на " + Number(reported) + ": " + reported.Reason);
            else if (reported != null && reported.VisibilityChanges > 0) Status("ok", "форм сменили видимость: " + reported.VisibilityChanges + " — в редакторе это видно при включённом «Просмотре видимости»");
            else if (reported != null) Status(_heavy ? "warn" : "ok", _heavy ? "перестроение " + reported.Milliseconds + " мс — применяю по отпусканию" : "перестроено за " + reported.Milliseconds + " мс");

            ShowChanged();
        }

        /// <summary>
        /// Marks a failed row. For a dimensional row it also offers to return to the last value the
        /// geometry built on.
        /// </summary>
        private static void Break(ParamRow row, ApplyResult result)
        {
            row.IsBroken = true;
            if (!(row is DimRow d)) return;

            var played = d.Applied;                 // до записи: по ней и ход назад
            // The break value is the value from the result if it is a double, otherwise the row's
            // current value.
            d.BreakAt = Number(result, d.Value);
            d.HasBreak = true;
            d.HasApplied = true;
            d.RestoreTo = played;
            d.CanRestore = true;
            d.Tone = "err";
            d.Message = "Вернуть " + FlexNumber.Text(played);
            // Applied is what the geometry still stands on, so this hint shows the value the model
            // actually shows.
            d.MessageHint = "Геометрия стоит на последнем рабочем: " + FlexNumber.Text(played)
                            + (d.Unit.Length > 0 ? " " + d.Unit : string.Empty);
        }

        /// <summary>
        /// Clears the broken state after a successful apply. For a dimensional row it stores the
        /// value the document accepted as Applied.
        /// </summary>
        private static void Fix(ParamRow row, ApplyResult result)
        {
            row.IsBroken = false;
            if (!(row is DimRow d)) return;

            d.Applied = Number(result, d.Value);
            // For example, if 1200 was requested and the document reports 1200, HasApplied is
            // false; if it reports 1199.5, HasApplied stays true.
            d.HasApplied = Math.Abs(d.Applied - d.Value) > 1e-9;    // бейдж в сетке честнее числа в колонке
            d.HasBreak = false;
            d.CanRestore = false;
            d.Message = string.Empty;
            d.MessageHint = string.Empty;
            d.Tone = string.Empty;
        }

        /// <summary>
        /// Takes the value from the result if it is a double, otherwise the fallback; also safe for
        /// a null result.
        /// </summary>
        private static double Number(ApplyResult result, double fallback)
            => result?.Value is double value ? value : fallback;

        /// <summary>
        ///     Перестроение дольше HeavyMs — дальше применяем по отпусканию бегунка. FastInARow быстрых
        ///     перестроений подряд — снова применяем сразу.
        /// </summary>
        private void Threshold(long milliseconds)
        {
            // Trace: a 350 ms apply sets heavy and resets the count; 120 ms and 90 ms bring the
            // count to 1 and 2 while still heavy; an 80 ms apply reaches 3 and clears heavy.
            // Another apply over 300 ms in between starts the count again.
            _lastMs = milliseconds;
            if (milliseconds > HeavyMs) { _fast = 0; _heavy = true; return; }
            if (!_heavy) return;
            if (++_fast < FastInARow) return;
            _fast = 0;
            _heavy = false;
        }

        /// <summary>
        /// Also replaces _snapshot, so later writes use metadata read after the last apply.
        /// </summary>
        private void RefreshFormulas(FlexSnapshot fresh)
        {
            if (fresh == null) return;
            _snapshot = fresh;

            var byName = fresh.Formulas.ToDictionary(p => p.Name, p => p, StringComparer.Ordinal);
            foreach (var row in _formulas)
                if (byName.TryGetValue(row.Name, out var meta)) row.Update(meta);
        }

        private static string Number(ApplyResult result)
        {
            // Formats the applied value for the status line: numbers with FlexNumber, yes/no as
            // «Да» or «Нет», and anything else quoted as is.
            if (result.Value is double d) return FlexNumber.Text(d);
            if (result.Value is bool b) return b ? "«Да»" : "«Нет»";
            return "«" + result.Value + "»";
        }

        // ------------------------------------------------------------------
        // Список и фильтр.
        // ------------------------------------------------------------------

        private void Drag_Start(object sender, DragStartedEventArgs e) => _dragging = true;

        private void Drag_End(object sender, DragCompletedEventArgs e)
        {
            // Values recorded during a slow drag are sent when the slider is released; a row that
            // is no longer waiting was already applied and is not pushed again.
            _dragging = false;
            if (!((sender as FrameworkElement)?.DataContext is ParamRow row)) return;
            BrasanixUsage.HitOnce("flex.drag", 10);
            if (row.IsWaiting) Push(row);
        }

        /// <summary>
        /// Length, area, volume, number and angle parameters get a dimensional row with a slider
        /// and frame. Integer, yes/no and choice parameters get their own rows, and any other kind
        /// falls back to a text row.
        /// </summary>
        private static ParamRow MakeRow(FlexParam p)
        {
            switch (p.Kind)
            {
                case BrasanixParamKind.Length:
                case BrasanixParamKind.Area:
                case BrasanixParamKind.Volume:
                case BrasanixParamKind.Number:
                case BrasanixParamKind.Angle:
                    return new DimRow(p);
                case BrasanixParamKind.Integer:
                    return new IntRow(p);
                case BrasanixParamKind.YesNo:
                    return new BoolRow(p);
                case BrasanixParamKind.Choice:
                    return new ChoiceRow(p);
                default:
                    return new TextRow(p);
            }
        }

        // ------------------------------------------------------------------
        // Типоразмеры.
        // ------------------------------------------------------------------

        private void ShowTypes()
        {
            // Redraws the type selector from _types: current name, count of broken types, tooltip
            // and search box. It then refilters and scrolls the open list.
            var current = _types.FirstOrDefault(t => t.Current);
            var broken = _types.Count(t => t.IsBroken);

            TypeText.Text = current?.Name ?? "нет типоразмеров";
            TypesBad.Visibility = broken > 0 ? Visibility.Visible : Visibility.Collapsed;
            TypesBad.ToolTip = "Сломано типоразмеров: " + broken;

            TypesDisc.ToolTip = "Категория: " + _snapshot.Category + "."
                                + (current == null ? " Типоразмеров нет" : " Типоразмер " + current.Name + " из " + _types.Count
                                   + " — выбрать другой, ↑ ↓ — соседний");

            TypesCount.Text = _types.Count + " шт." + (broken > 0 ? ", сломано " + broken : string.Empty);
            // The search box appears from 9 types upward; for example, 8 types show no box and 9
            // do.
            TypeSearchBox.Visibility = _types.Count >= SearchFromTypes ? Visibility.Visible : Visibility.Collapsed;

            FilterTypes();
            ScrollToCurrentType();
        }

        /// <summary>
        ///     Список раскрыт — прокрутить его к текущему типоразмеру.
        /// </summary>
        private void ScrollToCurrentType()
        {
            // With the list closed there is nothing to scroll.
            if (TypesDisc.IsChecked != true) return;

            var current = _types.FirstOrDefault(t => t.Current);
            if (current == null) return;

            // Deferred to Loaded priority, because the item containers for a list that has just
            // opened or been refilled may not exist yet.
            Dispatcher.BeginInvoke((Action)(() =>
            {
                if (TypeList.ItemContainerGenerator.ContainerFromItem(current) is FrameworkElement el)
                    el.BringIntoView();
            }), DispatcherPriority.Loaded);
        }

        private void FilterTypes()
        {
            // Case-insensitive substring match on the trimmed text; an empty query shows every
            // type and the hint text.
            var query = (TypeSearch.Text ?? string.Empty).Trim();
            TypeSearchHint.Visibility = query.Length > 0 ? Visibility.Collapsed : Visibility.Visible;

            _shownTypes.Clear();
            foreach (var t in _types)
                if (query.Length == 0 || t.Name.IndexOf(query, StringComparison.CurrentCultureIgnoreCase) >= 0)
                    _shownTypes.Add(t);

            TypeNone.Visibility = _shownTypes.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Time the type popup last closed; Types_Click compares against it.
        /// </summary>
        private DateTime _typesClosedAt = DateTime.MinValue;

        private void Types_Click(object sender, RoutedEventArgs e)
        {
            // Щелчок, которым список только что закрыли, не открывает его снова.
            if ((DateTime.UtcNow - _typesClosedAt).TotalMilliseconds < 250)
            {
                // A popup that closes by losing focus toggles the button back on under the same
                // click, so the button is forced off within 250 ms of closing.
                TypesDisc.IsChecked = false;
                return;
            }
            TypesChevron.Data = BrasanixIcons.Of(TypesDisc.IsChecked == true ? "chevron-up" : "chevron-down");
            if (TypesDisc.IsChecked != true) return;
            // Each opening starts with an empty search, so a filter left from last time does not
            // hide types.
            TypeSearch.Text = string.Empty;
            FilterTypes();
            ScrollToCurrentType();
            if (TypeSearchBox.Visibility == Visibility.Visible) TypeSearch.Focus();
        }

        private void TypesPopup_Closed(object sender, EventArgs e)
        {
            // Paired with Types_Click: the popup closing sets this time, and a click arriving
            // right after it does not reopen the list.
            _typesClosedAt = DateTime.UtcNow;
            TypesChevron.Data = BrasanixIcons.Of("chevron-down");
        }

        private void TypeSearch_Changed(object sender, TextChangedEventArgs e) => FilterTypes();

        private void Types_Key(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                // Up and Down step through types whether or not the list is open; Escape closes
                // the list only when it is open and returns focus to the button.
                case Key.Up: e.Handled = true; StepType(-1); break;
                case Key.Down: e.Handled = true; StepType(1); break;
                case Key.Escape:
                    if (TypesDisc.IsChecked != true) break;
                    e.Handled = true;
                    TypesDisc.IsChecked = false;
                    TypesDisc.Focus();
                    break;
            }
        }

        private void StepType(int step)
        {
            // Список раскрыт — шагаем по видимым в нём, иначе по всем.
            var shown = TypesDisc.IsChecked == true ? _shownTypes.ToList() : _types.ToList();
            if (shown.Count == 0) return;

            // От «куда ушли», а не от текущего: быстрые нажатия идут по списку, не дожидаясь каждого хода.
            var from = _typeNext ?? _typeGoing ?? _types.FirstOrDefault(t => t.Current)?.Name;
            // Trace with S, M, L shown and from = M: a step of +1 goes to L. From L, +1 clamps to
            // L, which equals from, so nothing happens. If from has been filtered out, +1 goes to
            // the first shown type and -1 to the last.
            var index = shown.FindIndex(t => t.Name == from);
            var to = index < 0
                ? (step > 0 ? 0 : shown.Count - 1)
                : Math.Max(0, Math.Min(shown.Count - 1, index + step));

            var target = shown[to];
            if (target.Name == from) return;

            if (_typeGoing != null)
            {
                // Переключение уже идёт — запоминаем, куда идти дальше.
                _typeNext = target.Name;
                // Only the label changes now; TypePicked starts the switch to this type once the
                // current one finishes.
                TypeText.Text = target.Name;
                return;
            }
            PickType(target);
        }

        private void Type_Click(object sender, MouseButtonEventArgs e)
        {
            if (!((sender as FrameworkElement)?.DataContext is TypeItem type)) return;
            // The list is closed before the switch starts.
            TypesDisc.IsChecked = false;            // список закрылся — место под параметрами вернулось
            PickType(type);
        }

        /// <summary>
        ///     Переключить типоразмер: проба возвращается, и семейство встаёт на выбранный.
        /// </summary>
        private void PickType(TypeItem type)
        {
            // Clicks are ignored while any long pass is running, including another type switch, so
            // StepType records the next target instead of calling here while one is in progress.
            if (type == null || _busy || _queue == null) return;
            var name = type.Name;
            // Set before posting, so StepType started during this switch steps from the new name
            // and not from the old current type.
            _typeGoing = name;
            Working(true);
            Status("busy", "переключаю на " + name + "…");

            _queue.Post(app =>
            {
                _ours = true;
                try
                {
                    var doc = app?.ActiveUIDocument?.Document;
                    if (doc == null || !doc.IsFamilyDocument)
                    {
                        OnUi(() =>
                        {
                            _typeGoing = null;
                            _typeNext = null;
                            Working(false);
                            Status("warn", "семейство закрылось");
                        });
                        return;
                    }

                    // Trial values are written back first, so edits made under the old type do not
                    // carry into the newly chosen one.
                    RollBackTry(app);
                    var error = SwitchType(doc, name);
                    // Read after the switch, so TypePicked builds rows from the new type's values.
                    var fresh = FlexSnapshot.Read(doc);
                    try { app.ActiveUIDocument.RefreshActiveView(); }
                    catch (Exception e) { BrasanixLog.Write("flex: вид не обновился — " + e.Message); }

                    OnUi(() => TypePicked(name, error, fresh));
                }
                finally { _ours = false; }
            });
        }

        /// <summary>
        /// Returns null on success or a message to show on failure; the type is found by exact,
        /// case-sensitive name.
        /// </summary>
        private static string SwitchType(Document doc, string name)
        {
            try
            {
                var fm = doc.FamilyManager;
                var type = fm?.Types.Cast<FamilyType>().FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.Ordinal));
                if (type == null) return "Типоразмер не найден";

                var outcome = FlexEngine.Commit(doc, "Флекс: типоразмер " + name, () => fm.CurrentType = type, true);
                return outcome.Broken ? outcome.Reason : null;
            }
            catch (Exception e) { return "Не удалось переключиться: " + FlexEngine.Brief(e.Message); }
        }

        private void TypePicked(string name, string error, FlexSnapshot fresh)
        {
            Working(false);
            // Read before both fields are cleared; the next type is picked up only after this
            // switch is handled.
            var next = _typeNext;
            _typeGoing = null;
            _typeNext = null;

            // On failure the trial is already rolled back: the rows and the type list are read
            // again from the document as it now is, so the current mark stays on the type that
            // was active before and no trial value is left on screen.
            if (error != null)
            {
                Load(true, fresh);
                ShowNote("err", "Типоразмер не переключился", name + ": " + error);
                Status("err", "не удалось переключиться на " + name);
                return;
            }

            Load(true, fresh);                      // типоразмер новый — рамки, группы, значения: всё с чистого листа
            Status("ok", "типоразмер " + name);

            // Пока шли до name, выбрали следующий — идём дальше.
            if (next == null || next == name) return;
            // The next switch goes through PickType again, so a type chosen during that switch is
            // followed in turn.
            var again = _types.FirstOrDefault(t => t.Name == next);
            if (again != null) PickType(again);
        }

        // ------------------------------------------------------------------
        // Строки.
        // ------------------------------------------------------------------

        private void Rebuild()
        {
            // Rebuilds the bound list from the current filter, query, collapsed groups and the
            // formula toggle; it always starts from empty rows and header positions.
            _rows.Clear();
            _groupAt.Clear();

            // Filters by kind and by query once; the groups below only sort these rows.
            var shown = _params.Where(Fits).ToList();

            // Groups appear in snapshot order, and a group with no matching rows gets no header. A
            // row whose group is not in the snapshot's group list is not shown.
            foreach (var group in _snapshot.Groups)
            {
                var inGroup = shown.Where(r => r.Param.Group == group).ToList();
                if (inGroup.Count == 0) continue;

                var open = !_closed.Contains(group);
                // The header index is recorded before it is added, so it points to the header
                // itself.
                _groupAt.Add(_rows.Count);
                _rows.Add(new GroupRow { Title = group, Count = inGroup.Count, Open = open });
                if (open) foreach (var r in inGroup) _rows.Add(r);
            }

            // Формулы — отдельной группой в конце, только для чтения.
            var fHits = _formulas.Where(f => KindFits(f.Param)).ToList();
            if (fHits.Count > 0)
            {
                // Flat marks this header for Group_Click, which toggles _formulasOpen instead of
                // adding the title to _closed.
                _rows.Add(new GroupRow { Title = "Считаются формулой", Count = fHits.Count, Hint = "только чтение", Flat = true, Open = _formulasOpen });
                if (_formulasOpen)
                {
                    foreach (var f in fHits) _rows.Add(f);
                    _rows.Add(new NoteRow
                    {
                        Text = "Значения живые: пересчитываются вместе с размерами. Формула — в подсказке строки, "
                               + "правится в редакторе формул."
                    });
                }
            }

            // The placeholder is shown only when neither parameters nor formulas match, and its
            // hint names whichever filter is active.
            NoRows.Visibility = shown.Count == 0 && fHits.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            NoRowsHint.Text = _kinds == FlexKinds.Dim ? "Снимите фильтр «Размерные» или измените запрос."
                              : _kinds == FlexKinds.Bool ? "Снимите фильтр «Да/нет» или измените запрос."
                              : "Измените запрос — по нему не нашлось ни одного параметра.";
            // Hidden after every rebuild; List_Scroll shows it again on the next scroll.
            Sticky.Visibility = Visibility.Collapsed;
        }

        private bool Fits(ParamRow row)
        {
            if (!KindFits(row.Param)) return false;
            if (_query.Length == 0) return true;
            // For example, the query "ширин" matches a row named "Ширина полки" regardless of
            // letter case.
            return row.Name.IndexOf(_query, StringComparison.CurrentCultureIgnoreCase) >= 0;
        }

        private bool KindFits(FlexParam p)
        {
            // Formula rows with no parameter never pass, so they stay out of the list.
            if (p == null) return false;
            switch (_kinds)
            {
                case FlexKinds.Dim: return p.Dimensional;
                case FlexKinds.Bool: return p.Kind == BrasanixParamKind.YesNo;
                default: return true;
            }
        }

        private void List_Scroll(object sender, ScrollChangedEventArgs e)
        {
            try
            {
                // At the top of the list, or with no parameter groups, there is nothing to pin.
                if (ListScroll.VerticalOffset <= 0 || _groupAt.Count == 0) { Sticky.Visibility = Visibility.Collapsed; return; }

                GroupRow lastAbove = null;
                // Headers are checked in order, and the last one at or above the top edge is
                // pinned. The loop stops at the first header below the edge or without a visible
                // container.
                foreach (var at in _groupAt)
                {
                    var top = TopOf(at);
                    if (top == null || top.Value > 0) break;
                    lastAbove = _rows[at] as GroupRow;
                }

                Sticky.Content = lastAbove;
                Sticky.Visibility = lastAbove == null ? Visibility.Collapsed : Visibility.Visible;
            }
            catch (Exception err) { BrasanixLog.Write("flex: липкий заголовок не посчитался — " + err.Message); Sticky.Visibility = Visibility.Collapsed; }
        }

        private double? TopOf(int index)
        {
            // Returns null when the container is not generated or not visible, for example while
            // the list is virtualised, so the pinned header is chosen from the headers that can be
            // measured.
            if (!(Rows.ItemContainerGenerator.ContainerFromIndex(index) is FrameworkElement el) || !el.IsVisible) return null;
            if (!(el.TransformToAncestor(ListScroll) is System.Windows.Media.Transform t)) return null;
            // Vertical offset of the row's top-left corner relative to the scroll viewer; zero or
            // less means the header has scrolled past the top.
            return t.Transform(new System.Windows.Point(0, 0)).Y;
        }

        private void Field_Key(object sender, KeyEventArgs e)
        {
            var box = sender as System.Windows.Controls.TextBox;
            var b = box?.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty);
            if (b == null) return;

            // Enter pushes the typed text into the row and then reads it back, so the box shows
            // the value the row actually accepted.
            if (e.Key == Key.Return)
            {
                e.Handled = true;
                b.UpdateSource();
                b.UpdateTarget();
                box.SelectAll();
                return;
            }
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                // Escape discards the typed text by reading the row's value again into the box.
                b.UpdateTarget();
                box.SelectAll();
            }
        }

        private void Search_Changed(object sender, TextChangedEventArgs e)
        {
            // Each keystroke rebuilds the list with the new trimmed query.
            _query = (Search.Text ?? string.Empty).Trim();
            var on = _query.Length > 0;
            SearchHint.Visibility = on ? Visibility.Collapsed : Visibility.Visible;
            SearchClear.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            SearchBox.Tag = on ? "on" : null;
            Rebuild();
        }

        private void SearchClear_Click(object sender, RoutedEventArgs e)
        {
            // Setting the text raises Search_Changed, which clears the query and rebuilds the
            // list.
            Search.Text = string.Empty;
            Search.Focus();
        }

        private void Filter_Click(object sender, RoutedEventArgs e)
        {
            // The clicked toggle decides the filter; any sender other than the two named ones
            // means All.
            _kinds = sender == OnlyDim ? FlexKinds.Dim : sender == OnlyBool ? FlexKinds.Bool : FlexKinds.All;
            SyncFilterChrome();
            Rebuild();
        }

        private void ShowAll_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the text already rebuilds once through Search_Changed; the second Rebuild
            // applies the reset kind filter.
            Search.Text = string.Empty;
            _kinds = FlexKinds.All;
            SyncFilterChrome();
            Rebuild();
        }

        private void SyncFilterChrome()
        {
            OnlyDim.IsChecked = _kinds == FlexKinds.Dim;
            OnlyBool.IsChecked = _kinds == FlexKinds.Bool;
            AllKinds.IsChecked = _kinds == FlexKinds.All;
            // In the yes/no view the dimensional run button is disabled, and its tooltip says so.
            RunParamsBtn.IsEnabled = _kinds != FlexKinds.Bool;
            RunParamsBtn.ToolTip = _kinds == FlexKinds.Bool
                ? "Прогон двигает размеры, а у «да/нет» двигать нечего — переключитесь на «Размерные» или «Все»"
                : "Прогнать размерные: проверить края рамок у каждого. Идёт по всем размерным, фильтр на набор не влияет";
        }

        private void Group_Click(object sender, RoutedEventArgs e)
        {
            if (!((sender as FrameworkElement)?.DataContext is GroupRow g)) return;

            if (g.Flat)
            {
                _formulasOpen = !_formulasOpen;
                Rebuild();
                return;
            }

            // Remove succeeds for a collapsed group and opens it; when the title was not there, it
            // is added and the group collapses.
            if (!_closed.Remove(g.Title)) _closed.Add(g.Title);
            Rebuild();
        }

        private void Row_Pick(object sender, MouseButtonEventArgs e)
        {
            if (!((sender as FrameworkElement)?.DataContext is ParamRow row)) return;
            // Only one row is highlighted at a time; the previous one loses its mark.
            if (_picked != null) _picked.Selected = false;
            _picked = row;
            row.Selected = true;
        }

        // ------------------------------------------------------------------
        // Проба: что было в файле, к тому и вернётся окно.
        // ------------------------------------------------------------------

        private void StartTry(UIApplication app)
        {
            var doc = app?.ActiveUIDocument?.Document;
            // No trial is started for a project or an empty window.
            if (doc == null || !doc.IsFamilyDocument) return;

            var current = _types.FirstOrDefault(t => t.Current)?.Name ?? string.Empty;
            // The trial remembers the document key and the current type name. The status line
            // changes only when Begin reports a newly started trial.
            if (_try.Begin(KeyOf(doc), current))
                Status("ok", "проба: значения вернутся, когда панель уберут");
        }

        private Dictionary<string, object> Original()
        {
            // Maps each editable changed row to its file value. Rows that match the file and rows
            // with a null original are left out, so only touched parameters are written back.
            var map = new Dictionary<string, object>(StringComparer.Ordinal);
            foreach (var row in _params)
            {
                if (!row.Editable || !row.Differs) continue;
                var original = row.Original;
                if (original != null) map[row.Name] = original;
            }
            return map;
        }

        /// <summary>
        ///     Закрыть пробу и вернуть тронутым параметрам значения из файла.
        /// </summary>
        private void RollBackTry(UIApplication app)
        {
            // The trial is closed before any check below, so even with nothing to return or no
            // family open it ends here.
            if (!_try.Open) return;
            _try.Drop();

            var back = Original();
            if (back.Count == 0) return;

            var doc = app?.ActiveUIDocument?.Document;
            if (doc == null || !doc.IsFamilyDocument) return;

            _queue?.DropWanted();           // хвост своей последней правки не должен уехать вдогон
            // Writes the file values in one call, using metadata from the last snapshot, and then
            // redraws the view.
            ParamWrite.Restore(doc, _snapshot.Params, back);
            try { app.ActiveUIDocument.RefreshActiveView(); }
            catch (Exception e) { BrasanixLog.Write("flex: вид не обновился — " + e.Message); }
        }

        /// <summary>
        ///     Подсказка главной кнопки называет текущий типоразмер.
        /// </summary>
        private void ShowMainButton()
        {
            // The tooltip names the current type, or just says "type" when the family has none.
            var current = _types.FirstOrDefault(t => t.Current)?.Name;
            MainBtn.ToolTip = (current == null ? "Записать значения в типоразмер" : "Записать значения в типоразмер " + current)
                              + " и перезагрузить семейство в проект";
        }

        private void NoteClose_Click(object sender, RoutedEventArgs e) => HideNote();

        private void HideNote()
        {
            // Stopping the timer here keeps an old tick from hiding a note shown later.
            _noteTimer?.Stop();
            Note.Visibility = Visibility.Collapsed;
        }

        private void HideNoteLater(string text)
        {
            // Длинную запись держим дольше: от 8 до 30 секунд.
            var seconds = Math.Max(8, Math.Min(30, 4 + (text ?? string.Empty).Length * 0.05));
            if (_noteTimer == null)
            {
                _noteTimer = new DispatcherTimer();
                _noteTimer.Tick += (s, e) => HideNote();
            }
            _noteTimer.Interval = TimeSpan.FromSeconds(seconds);
            // Stopping first restarts the countdown with the new interval. While the pointer is
            // over the note the timer stays stopped, and Note_MouseLeave starts it again.
            _noteTimer.Stop();
            if (!Note.IsMouseOver) _noteTimer.Start();
        }

        private void Note_MouseEnter(object sender, MouseEventArgs e) => _noteTimer?.Stop();
        /// <summary>
        /// Leaving the pointer restarts the full interval, but only while the note is still shown.
        /// </summary>
        private void Note_MouseLeave(object sender, MouseEventArgs e) { if (Note.Visibility == Visibility.Visible) _noteTimer?.Start(); }

        private void ShowNote(string kind, string title, string text)
        {
            // The kind picks the icon and the background, border and text brushes; an unknown kind
            // is shown as info.
            string icon, tint, line, token;
            switch (kind)
            {
                case "ok": icon = "circle-check"; tint = "OkTint"; line = "OkLine"; token = "SevOk"; break;
                case "warn": icon = "triangle-alert"; tint = "WarnTint"; line = "WarnLine"; token = "SevWarn"; break;
                case "err": icon = "octagon-alert"; tint = "ErrTint"; line = "ErrLine"; token = "SevError"; break;
                default: icon = "info"; tint = "InfoTint"; line = "Border1"; token = "SevInfo"; break;
            }
            NoteIcon.Data = BrasanixIcons.Of(icon);
            NoteIcon.Stroke = BrasanixTheme.Brush(Resources, token);
            NoteTitle.Text = title;
            NoteTitle.Foreground = BrasanixTheme.Brush(Resources, token);
            NoteText.Text = text;
            Note.Background = BrasanixTheme.Brush(Resources, tint);
            Note.BorderBrush = BrasanixTheme.Brush(Resources, line);
            Note.Visibility = Visibility.Visible;
            // The hide delay is computed from the title and text together, so a note with a long
            // title also stays longer.
            HideNoteLater(title + text);
        }

        private void Settings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The dialog works on a clone, and FlexConfig.Current is replaced only when the
                // user confirms.
                var before = FlexConfig.Current;
                var window = new FlexSettingsWindow(before.Clone());
                RevitWindow.SetOwner(window, _app);
                if (window.ShowDialog() != true) return;

                var next = window.Result;
                // A change of LoFactor or HiFactor by more than 1e-9 counts as a new rule, and
                // every stored frame is then forgotten; other settings keep the stored frames.
                var byRule = Math.Abs(before.LoFactor - next.LoFactor) > 1e-9 || Math.Abs(before.HiFactor - next.HiFactor) > 1e-9;
                FlexConfig.Current = next;
                var forgot = byRule ? BoundsStore.ForgetAll() : 0;

                // Сбросить ключ — панель соберётся заново уже с новыми настройками.
                if (_try.Open && _queue != null)
                {
                    _queue.Post(app =>
                    {
                        _ours = true;
                        try
                        {
                            RollBackTry(app);
                            OnUi(() => { _key = string.Empty; Sync(); });
                        }
                        finally { _ours = false; }
                    });
                }
                else
                {
                    _key = string.Empty;
                    Sync();
                }

                // The note appears only when frames were actually forgotten, with the number of
                // families returned by ForgetAll.
                if (forgot > 0) ShowNote("info", "Настройки применены",
                    "Рамки пересчитаны по новому правилу. Правленые руками забыты — семейств: " + forgot
                    + ". Иначе новое правило не подействовало бы как раз на те параметры, которые вы настраивали.");
                Status("ok", "настройки применены");
            }
            catch (Exception err)
            {
                BrasanixLog.Write("flex: настройки не открылись — " + err);
                Status("err", "настройки не открылись — подробности в brasanix.log");
            }
        }

        private void Reset_Click(object sender, RoutedEventArgs e)
        {
            // Counted before the pass, because after the rollback every row matches the file again
            // and the count would be zero.
            var n = _params.Count(r => r.Differs);
            if (n == 0) return;

            Working(true, "возвращаю значения…");
            _queue?.Post(delegate(UIApplication app)
            {
                _ours = true;
                try
                {
                    // The pass rolls back and starts a new trial, so the pane keeps working in
                    // trial mode after the reset.
                    RollBackTry(app);       // значения как в файле
                    StartTry(app);          // и проба с чистого листа
                    OnUi(() => ResetDone(n));
                }
                finally { _ours = false; }
            });
        }

        private void ResetDone(int count)
        {
            Working(false);
            // Clears the row marks; the document already holds the file values, so nothing is
            // written again.
            Forget();
            ShowNote("info", "Значения вернулись к сохранённым",
                "Параметров возвращено: " + count + ". Значения такие же, как в файле семейства. "
                + "Возврат ушёл в отмену Revit одним шагом.");
            Status("ok", "значения как в файле");
        }

        private void RunTypes_Click(object sender, RoutedEventArgs e)
        {
            // Closes the type list even when the click is ignored because the panel is busy.
            TypesDisc.IsChecked = false;
            if (_busy) return;
            BrasanixUsage.Hit("flex.run");
            if (_queue == null) { Status("err", "нет связи с Revit — перезапустите его"); return; }
            if (_types.Count == 0) { Status("warn", "типоразмеров в семействе нет — прогонять нечего"); return; }

            Working(true, "прогоняю типоразмеры…");
            // Raised on the UI thread before posting and lowered in the pass's finally, so every
            // type change the run makes is treated as the panel's own.
            _ours = true;
            _queue.Post(app =>
            {
                try
                {
                    var doc = app?.ActiveUIDocument?.Document;
                    if (doc == null || !doc.IsFamilyDocument)
                    {
                        OnUi(() => { Working(false); Status("warn", "семейство закрылось — прогон отменён"); });
                        return;
                    }

                    // The progress callback receives a zero-based index, so the status shows at +
                    // 1; for example, the third of 7 types reads "(3 из 7)".
                    var run = TypeRun.Run(doc,
                        (name, at, total) => OnUi(() => Status("busy", "прогоняю типоразмеры: " + name + " (" + (at + 1) + " из " + total + ")")),
                        null);
                    OnUi(() => TypesDone(run));
                }
                finally { _ours = false; }
            });
        }

        private void TypesDone(TypeRunResult run)
        {
            Working(false);
            if (run == null) { Status("err", "прогон не состоялся — подробности в brasanix.log"); return; }

            // Each type gets its failure reason from the run, or an empty string when it built, so
            // marks from an earlier run are replaced.
            var fault = run.Broken.ToDictionary(b => b.Type, b => b.Reason, StringComparer.Ordinal);
            foreach (var type in _types)
                type.Broken = fault.TryGetValue(type.Name, out var reason) ? reason : string.Empty;

            ShowTypes();

            var title = "Прогнано типоразмеров: " + run.Total;
            // The full report goes to the note and a short summary to the status line, as a
            // warning note when any type failed.
            if (run.Broken.Count == 0)
            {
                ShowNote("ok", title, TypeRun.Report(run));
                Status("ok", "все типоразмеры перестроились, " + run.Milliseconds + " мс");
                return;
            }

            ShowNote("warn", title, TypeRun.Report(run));
            Status("err", "не перестраиваются типоразмеры: " + run.Broken.Count + " из " + run.Total);
        }

        private void RunParams_Click(object sender, RoutedEventArgs e)
        {
            if (_busy || _queue == null) return;
            BrasanixUsage.Hit("flex.run");

            // Прогон идёт по всем размерным, которые можно двигать, а не по текущему фильтру.
            var dims = _params.OfType<DimRow>().Where(r => r.Editable).ToList();
            if (dims.Count == 0) { Status("warn", "размерных параметров нет — прогонять нечего"); return; }

            // Frames are copied per parameter on the UI thread, so the pass uses the Lo and Hi
            // values that were set when the run was started.
            var bounds = dims.ToDictionary(r => r.Name, r => new[] { r.Lo, r.Hi }, StringComparer.Ordinal);
            var meta = _snapshot.Params;

            Working(true, "прогоняю размерные…");
            _ours = true;
            _queue.Post(app =>
            {
                try
                {
                    var doc = app?.ActiveUIDocument?.Document;
                    if (doc == null || !doc.IsFamilyDocument)
                    {
                        OnUi(() => { Working(false); Status("warn", "семейство закрылось"); });
                        return;
                    }

                    var run = ParamRun.Run(doc, meta, bounds,
                        (name, at, total) => OnUi(() => Status("busy", "прогоняю размерные: " + name + " (" + (at + 1) + " из " + total + ")")),
                        null);
                    OnUi(() => ParamsDone(run));
                }
                finally { _ours = false; }
            });
        }

        private void ParamsDone(ParamRunResult run)
        {
            Working(false);
            if (run == null) { Status("err", "прогон не состоялся — подробности в brasanix.log"); return; }

            // Only dimensional rows take part in the run, so only they can get run marks.
            var byName = _params.OfType<DimRow>().ToDictionary(r => r.Name, r => r, StringComparer.Ordinal);

            foreach (var row in byName.Values)
            {
                // Marks from an earlier run are cleared on rows that are not broken by an apply; a
                // row broken by an edit keeps its message and restore offer.
                if (!row.IsBroken) { row.HasBreak = false; row.HasBreakLo = false; row.Message = string.Empty; row.Tone = string.Empty; }
            }

            foreach (var fault in run.Broken)
            {
                if (!byName.TryGetValue(fault.Name, out var row)) continue;
                // A fault at the low end sets the lower break mark and any other fault sets the
                // upper one, so a row can carry both. Its message shows the value of the last
                // fault listed for it.
                if (fault.Low) { row.BreakLo = fault.Value; row.HasBreakLo = true; }
                else { row.BreakAt = fault.Value; row.HasBreak = true; }
                row.Tone = "err";
                row.Message = "ломается на " + FlexNumber.Text(fault.Value);
                row.MessageHint = fault.Reason;
            }

            var title = "Прогнано размерных: " + run.Total;
            if (run.Broken.Count == 0)
            {
                ShowNote("ok", title, ParamRun.Report(run));
                Status("ok", "все " + run.Total + " держат края рамок, " + run.Milliseconds + " мс");
                return;
            }

            ShowNote("warn", title, ParamRun.Report(run));
            // A parameter can fail at both ends, so names are counted once each; for example,
            // faults at A low, A high and B high give 2.
            Status("err", "хрупких параметров: " + run.Broken.Select(b => b.Name).Distinct().Count() + " из " + run.Total);
        }

        // ------------------------------------------------------------------
        // Поиск границы диапазона.
        // ------------------------------------------------------------------

        private void Working(bool on, string what = null)
        {
            // Shows or hides the busy overlay; a text is put in the status line only when turning
            // it on.
            _busy = on;
            Busy.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            if (on && what != null) Status("busy", what);
        }

        /// <summary>
        ///     Обновление панели из прохода, что может идти не на потоке окна.
        /// </summary>
        private void OnUi(Action action)
        {
            try
            {
                // On the UI thread the action runs at once, and then a Render-priority no-op is
                // pumped so progress messages appear during a long pass. From any other thread the
                // action is queued.
                if (Dispatcher.CheckAccess())
                {
                    action();
                    Dispatcher.Invoke(new Action(() => { }), DispatcherPriority.Render);    // дать окну отрисоваться
                }
                else Dispatcher.BeginInvoke(action);
            }
            catch (Exception e) { BrasanixLog.Write("flex: обновление панели не прошло — " + e.Message); }
        }

        private void Main_Click(object sender, RoutedEventArgs e)
        {
            // Writing is refused while another pass runs or when there is no queue.
            if (_busy || _queue == null) return;

            Working(true, "записываю в типоразмер…");
            _queue.Post(app =>
            {
                _ours = true;
                try
                {
                    var doc = app?.ActiveUIDocument?.Document;
                    if (doc == null || !doc.IsFamilyDocument)
                    {
                        OnUi(() => { Working(false); Status("warn", "семейство закрылось"); });
                        return;
                    }

                    _try.Drop();                    // записанное — уже не проба
                    // With no parent project the error stays null and loaded is false, so Kept
                    // reports success without a reload.
                    var project = FamilyReload.Parent(app, doc);
                    var error = project == null ? null : FamilyReload.Into(doc, project);
                    OnUi(() => Kept(project != null, error));
                }
                finally { _ours = false; }
            });
        }

        private void Kept(bool loaded, string error)
        {
            // Clears the busy state first. If the reload failed, the note shows the error and the
            // rows keep their old file values.
            Working(false);
            if (error != null)
            {
                ShowNote("err", "Семейство не загрузилось в проект", error);
                Status("err", "загрузка в проект не удалась");
                return;
            }

            _reloading = true;
            try
            {
                // After writing, each row is rebased under _reloading, so the written values
                // become the new file values and Reset and the badge measure from them.
                foreach (var row in _params) row.Rebase();
            }
            finally { _reloading = false; }

            ShowChanged();
            var where = loaded
                ? "Семейство перезагружено в проект — экземпляры в модели обновились."
                : "Семейство открыто из файла, перезагружать некуда: проекта-родителя нет.";
            ShowNote("ok", "Записано в типоразмер", "Значения теперь исходные — возвращать панель к ним больше не будет. " + where);
            Status("ok", "значения записаны");
        }

        private void Bound_Click(object sender, RoutedEventArgs e)
        {
            // Only dimensional rows have a range to search.
            if (!((sender as FrameworkElement)?.DataContext is DimRow row))
            {
                Status("warn", "границу ищут у размерных параметров — у этого её нет");
                return;
            }
            // A second click on a searching row only sets the cancel flag; the running search sees
            // it through its cancel callback.
            if (row.Searching)
            {
                _cancelBound = true;
                Status("busy", "останавливаю поиск…");
                return;
            }
            if (_busy || _queue == null) return;

            Pick(row);
            StartBound(row);
        }

        private void StartBound(DimRow row)
        {
            // Reset before each search, so a cancel left from an earlier search does not stop this
            // one.
            _cancelBound = false;
            row.Searching = true;
            Working(true, "ищу границу: " + row.Name);

            // Metadata, frame and start value are all taken on the UI thread before posting.
            // Without metadata for this name, the pass reports a failed search.
            var meta = _snapshot.Params.FirstOrDefault(p => p.Name == row.Name);
            var lo = row.Lo;
            var hi = row.Hi;
            var works = row.IsBroken ? row.Applied : row.Value;     // от значения, на котором геометрия строилась

            _queue.Post(app =>
            {
                _ours = true;
                try
                {
                    var doc = app?.ActiveUIDocument?.Document;
                    if (doc == null || !doc.IsFamilyDocument || meta == null)
                    {
                        OnUi(() => BoundDone(row, null));
                        return;
                    }

                    // Progress is shown with the value being tried and the step number; the last
                    // lambda gives the search the current cancel flag.
                    var found = BoundarySearch.Run(doc, meta, lo, hi, works,
                        (value, at) => OnUi(() => Status("busy", "ищу границу: " + row.Name + " — пробую " + FlexNumber.Text(value) + Unit(row) + " (шаг " + at + ")")),
                        () => _cancelBound);
                    OnUi(() => BoundDone(row, found));
                }
                finally { _ours = false; }
            });
        }

        /// <summary>
        /// Handles three outcomes: no working start value, a fully working range, or a working zone
        /// with break points at one or both ends.
        /// </summary>
        private void BoundDone(DimRow row, BoundaryResult found)
        {
            row.Searching = false;
            Working(false);

            // A null result means the pass could not search at all, as opposed to a search that
            // found nothing.
            if (found == null) { Status("err", "поиск границы не состоялся — подробности в brasanix.log"); return; }

            var unit = Unit(row);

            if (found.NoStart)
            {
                ShowNote("warn", "Границу не нашли", BoundarySearch.Report(found, row.Unit));
                Status("warn", "делить не от чего — верните параметр в рабочее значение");
                return;
            }

            if (found.AllGood)
            {
                // The whole frame builds, so every break and zone mark on the row is cleared.
                row.HasZone = false;
                row.HasBreak = false;
                row.HasBreakLo = false;
                row.Message = string.Empty;
                row.Tone = string.Empty;
                ShowNote("ok", "Ломать нечего", BoundarySearch.Report(found, row.Unit));
                Status("ok", "строится на всём диапазоне " + FlexNumber.Text(found.Lo) + "–" + FlexNumber.Text(found.Hi) + unit + ", проверены оба края");
                return;
            }

            // Stores the working zone and the break points from the search; it also clears the
            // restore offer, since the row's value itself has not changed.
            row.ZoneLo = found.WorksLo;
            row.ZoneHi = found.WorksHi;
            row.HasZone = true;
            row.BreakAt = found.BreaksHi;
            row.HasBreak = found.BrokeHi;
            row.BreakLo = found.BreaksLo;
            row.HasBreakLo = found.BrokeLo;
            row.Tone = "ok";
            row.CanRestore = false;
            row.Message = FlexNumber.Text(found.WorksLo) + "–" + FlexNumber.Text(found.WorksHi);
            // For example, a zone of 200–800 mm that breaks at 150 and at 900 gives "Работает
            // 200–800 mm, ломается на 150 и на 900 mm"; with only a high break at 900, it names
            // just 900.
            row.MessageHint = "Работает " + row.Message + unit + ", ломается на "
                              + (found.BrokeLo && found.BrokeHi
                                  ? FlexNumber.Text(found.BreaksLo) + " и на " + FlexNumber.Text(found.BreaksHi)
                                  : FlexNumber.Text(found.BrokeHi ? found.BreaksHi : found.BreaksLo)) + unit;

            // An interrupted search still shows the zone found so far, with a warning note instead
            // of an info note.
            ShowNote(found.Canceled ? "warn" : "info", found.Canceled ? "Поиск прерван" : "Граница найдена",
                BoundarySearch.Report(found, row.Unit));
            Status("ok", "работает " + row.Message + unit + ", перестроений " + found.Steps);
        }

        /// <summary>
        /// Unit text with a leading space, or nothing when the row has no unit.
        /// </summary>
        private static string Unit(DimRow row) => row.Unit.Length > 0 ? " " + row.Unit : string.Empty;

        // ------------------------------------------------------------------
        // По строке.
        // ------------------------------------------------------------------

        private void Restore_Click(object sender, RoutedEventArgs e)
        {
            // Only a row that broke during an edit offers a restore; its RestoreTo is the last
            // value the geometry built on.
            if (!((sender as FrameworkElement)?.DataContext is DimRow row) || !row.CanRestore) return;
            Pick(row);
            // Значение уходит обычной правкой строки.
            row.Value = row.RestoreTo;
        }

        private void Less_Click(object sender, RoutedEventArgs e) => Nudge(sender, -1);
        private void More_Click(object sender, RoutedEventArgs e) => Nudge(sender, 1);

        private void Nudge(object sender, int by)
        {
            // Steps an integer row by one through its Value property, so the change goes out as a
            // normal row edit.
            if (!((sender as FrameworkElement)?.DataContext is IntRow row)) return;
            row.Value += by;
        }

        /// <summary>
        /// Name of the bridge entry that opens the formula editor; Formula_Open checks that it is
        /// present before calling it.
        /// </summary>
        private const string FormulaBridgeId = "formula.open";

        private void Formula_Open(object sender, MouseButtonEventArgs e)
        {
            // Formula rows are read-only here; a click only asks the bridge to open the formula
            // editor for that parameter.
            if (!((sender as FrameworkElement)?.DataContext is FormulaRow row)) return;

            if (!BrasanixBridge.Has(FormulaBridgeId)) { Status("warn", "редактор формул не подключён — открыть нечем"); return; }
            if (_queue == null) return;

            _queue.Post(app =>
            {
                var doc = app?.ActiveUIDocument?.Document;
                if (doc == null || !doc.IsFamilyDocument) return;
                // The bridge is called inside a queue pass with the family document and the
                // parameter name.
                BrasanixBridge.Call(FormulaBridgeId, doc, row.Name);
            });
        }

        private void Pick(ParamRow row)
        {
            // Unlike Row_Pick, picking the already-picked row leaves its highlight unchanged.
            if (_picked != null && !ReferenceEquals(_picked, row)) _picked.Selected = false;
            _picked = row;
            row.Selected = true;
        }

        private void Status(string kind, string text)
        {
            // The kind picks the icon and colour; an unknown kind is shown as "ok", and "ok" text
            // uses the quiet text colour instead of the severity colour.
            StatusText.Text = text;
            string icon, token;
            switch (kind)
            {
                case "err": icon = "octagon-alert"; token = "SevError"; break;
                case "warn": icon = "triangle-alert"; token = "SevWarn"; break;
                case "busy": icon = "rotate-ccw"; token = "Accent"; break;
                default: icon = "circle-check"; token = "SevOk"; break;
            }
            StatusIcon.Data = BrasanixIcons.Of(icon);
            StatusIcon.Stroke = BrasanixTheme.Brush(Resources, token);
            StatusText.Foreground = BrasanixTheme.Brush(Resources, kind == "ok" ? "Text3" : token);
        }

        private void Panel_Loaded(object sender, RoutedEventArgs e)
        {
            // The theme is registered before the first draw. Sync then builds the panel if a
            // family was already open when the pane loaded.
            BrasanixTheme.Register(Resources);
            ShowMainButton();
            ShowChanged();
            Sync();                 // окно открыли уже после того, как семейство загрузилось
        }
    }
}
