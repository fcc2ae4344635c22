/*
 * Left-hand Revit panel that browses family files and sends load, edit and delete requests to a
 * queue. A source is chosen from the configured folders, the project's Families folder, or three
 * built-in views ("in project", favourites, recent). A folder source is scanned on a background
 * task and drawn as a flat list of folder rows, card groups and hints, rebuilt from scratch by
 * BuildNodes after each change. Cards are cached by path in _cards, so selection and checked types
 * survive rebuilds until OpenActiveSource clears them. Attach supplies the Revit application and
 * the load queue, OnLoaded reads the config and starts a 400 ms timer, and queue callbacks return
 * to the UI thread through OnUi.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Autodesk.Revit.UI;
using Brasanix.Core;
using Brasanix.Core.Ui;
using Brasanix.Module.Library.Engine;

namespace Brasanix.Module.Library.Ui;

/// <summary>Левая панель: папки источника, карточки файлов, загрузка в проект.</summary>
public partial class LibraryControl
{
    /// <summary>
    /// Rows in display order: folder nodes, card groups and hint rows. Nesting is expressed through
    /// Level, not through child collections, and BuildNodes clears and refills the whole list on
    /// every change.
    /// </summary>
    private readonly ObservableCollection<LibraryNode> _nodes = new();
    /// <summary>
    /// Menu rows built by RebuildSourceList from Sources(); the row's Index is its position in that
    /// list.
    /// </summary>
    private readonly ObservableCollection<SourceItem> _sources = new();
    /// <summary>
    /// Type chips of _typesOwner that pass the popup's text filter. The chips are the owner's own
    /// objects, so toggling one here changes the card.
    /// </summary>
    private readonly ObservableCollection<TypeChip> _typeView = new();
    /// <summary>
    /// Keyed by FamilyEntry.Path, ignoring case. File cards use their disk path, document cards use
    /// "doc:" plus the family name, so one cache holds both kinds.
    /// </summary>
    private readonly Dictionary<string, FamilyCard> _cards = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Folder paths expanded in folder sources; absence means collapsed. OpenActiveSource clears
    /// it, and Collapse_Click empties it to fold everything.
    /// </summary>
    private readonly HashSet<string> _open = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Inverse of _open for document categories: categories are open by default and a "cat:" path
    /// listed here is collapsed. OpenActiveSource does not clear it, so collapsed categories stay
    /// collapsed across source switches.
    /// </summary>
    private readonly HashSet<string> _closed = new(StringComparer.OrdinalIgnoreCase); // что свернули в документах
    // Записи документа кэшируются по имени: без кэша каждое перечитывание проекта
    // сбрасывало бы и поиск, и выделение.
    private readonly Dictionary<string, FamilyEntry> _documentEntries = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds FolderNode and FamilyCard objects only, in screen order; hint rows and group
    /// containers are left out, so the arrow keys skip them.
    /// </summary>
    private readonly List<object> _flat = new();           // видимые сверху вниз, для курсора

    /// <summary>
    /// Keeps the files and folders of the last scanned folder source; while a built-in view is
    /// shown, _index.Source still points at that folder, which is why CurrentSource prefers
    /// _virtualSource.
    /// </summary>
    private readonly LibraryIndex _index = new();
    private readonly ProjectFamilies _project = new();
    /// <summary>
    /// Null until Attach runs; every path that enqueues work returns early while it is null.
    /// </summary>
    private LoadQueue _queue;
    private UIApplication _app;
    private DispatcherTimer _timer;
    private LibraryConfig _config = new();
    private FamilyCard _current;       // последняя выбранная карточка — на неё работают команды
    private FamilyCard _typesOwner;    // чьи типоразмеры сейчас открыты во всплывающей панели
    /// <summary>
    /// Keyboard cursor: a FolderNode, a FamilyCard or null. It is separate from _current, which is
    /// the last clicked card that menu commands act on.
    /// </summary>
    private object _cursorItem;
    private string _query = string.Empty;
    /// <summary>
    /// Set while BuildNodes runs; a nested BuildNodes call during that time is dropped rather than
    /// queued.
    /// </summary>
    private bool _building;
    private volatile bool _projectDirty;           // опрос снимка просил перечитать проект
    private volatile bool _scanBusy;               // папка ещё читается — событие ждём
    /// <summary>
    /// Example: a scan started as generation 5 whose result arrives after the user has switched
    /// sources (raising the counter to 6) is discarded in the UI callback.
    /// </summary>
    private int _scanGeneration;                   // чужой результат чтения не применяется
    /// <summary>
    /// Time the source popup last closed; SourceMenu_Click ignores a click within 250 ms of it.
    /// </summary>
    private DateTime _sourceClosed = DateTime.MinValue; // дребезг открытия источника
    /// <summary>
    /// Set just before a request is enqueued, then read by Headline, BannerBody and RememberLoaded
    /// when the queue reports back.
    /// </summary>
    private FamilyAction _lastAction;
    /// <summary>
    /// Name of the last family deleted from the project; Undo_Click sends it back with the undo
    /// request.
    /// </summary>
    private string _lastDeleted = string.Empty;
    private bool _lastPlace;
    /// <summary>
    /// Sum of LoadResult.Count from the last finished series; the Select headline shows it as the
    /// number of selected instances.
    /// </summary>
    private int _lastCount;
    /// <summary>
    /// Single-card actions set this to false, so a double-click load keeps the user's checked batch
    /// intact.
    /// </summary>
    private bool _batch = true;            // пакетная загрузка — после неё снимаем галочки
    private string _lastType = string.Empty; // какой типоразмер просил выделить пользователь
    private FamilyCard _renamingCard;      // карточка с открытым полем имени
    /// <summary>
    /// Non-null while one of the three built-in views is open; the InDocument, InFavorites and
    /// InRecent properties read its Kind.
    /// </summary>
    private LibrarySource _virtualSource;
    /// <summary>
    /// Created lazily by HideBannerLater and shared by every banner.
    /// </summary>
    private DispatcherTimer _bannerTimer;

    /// <summary>Двойной клик распознаётся по времени между кликами по той же карточке.
    /// Хранится тут, не на карточке: та живёт только пока строка нарисована.</summary>
    private DateTime _lastClickAt;
    private FamilyCard _lastClicked;

    /// <summary>
    /// Lifetime of a success banner before it hides itself.
    /// </summary>
    private static readonly TimeSpan BannerLife = TimeSpan.FromSeconds(7);

    /// <summary>
    /// For a folder source _virtualSource is null, so InDocument, InFavorites and InRecent are all
    /// false.
    /// </summary>
    private bool InDocument => _virtualSource != null && _virtualSource.Kind == SourceKind.Document;

    private bool InFavorites => _virtualSource != null && _virtualSource.Kind == SourceKind.Favorites;

    private bool InRecent => _virtualSource != null && _virtualSource.Kind == SourceKind.Recent;

    /// <summary>
    /// The built-in view if one is open, otherwise the source held by the index; it can be null
    /// when nothing has been scanned.
    /// </summary>
    private LibrarySource CurrentSource => _virtualSource ?? _index.Source;

    public LibraryControl()
    {
        InitializeComponent();
        // The collections are bound once here; later code only changes their contents.
        Nodes.ItemsSource = _nodes;
        SourceItems.ItemsSource = _sources;
        TypeList.ItemsSource = _typeView;
        // Loaded can fire again when the hosting tab is reshown, so OnLoaded guards on _timer.
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    /// <summary>Выполнить на потоке панели; ошибка пишется в журнал.</summary>
    private void OnUi(Action work)
    {
        // On the UI thread the work runs at once; from any other thread it is posted and the
        // caller does not wait. Exceptions are logged in both cases and not rethrown.
        if (Dispatcher.CheckAccess())
        {
            try { work(); }
            catch (Exception ex) { BrasanixLog.Write("library: обновление панели упало — " + ex); }
            return;
        }

        // BeginInvoke keeps a background caller from blocking on the UI thread.
        Dispatcher.BeginInvoke(() =>
        {
            try { work(); }
            catch (Exception ex) { BrasanixLog.Write("library: обновление панели упало — " + ex); }
        });
    }

    /// <summary>Дать диспетчеру отрисовать панель.</summary>
    private void Repaint()
    {
        // An empty Invoke at Render priority returns only after queued work of Render priority or
        // higher has run, so bindings and rendering catch up during a long series driven from the
        // UI thread.
        try { Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Render); }
        catch (Exception ex) { BrasanixLog.Write("library: панель не перерисовалась: " + ex.Message); }
    }

    /// <summary>
    /// Expected before the panel loads: OnLoaded reads _app for the Revit version, and with no
    /// queue none of the load commands do anything.
    /// </summary>
    public void Attach(UIApplication app)
    {
        _app = app;
        // Every queue callback is wrapped in OnUi, so the queue may raise them from any thread.
        _queue = new LoadQueue
        {
            Finished = r => OnUi(() => ShowSummary(r)),
            Progress = () => OnUi(UpdateBusy),
            Flush = () => OnUi(Repaint),
            Placed = () => OnUi(PlacementDone),
        };
    }

    /// <summary>Рабочий набор проекта сменился — со следующего тика перечитать документ.</summary>
    public void MarkProjectDirty() => _projectDirty = true;

    /// <summary>Прочитать рабочий набор проекта и снять с карточек то, что уже загружено.</summary>
    public void RefreshProject()
    {
        try
        {
            var document = _app?.ActiveUIDocument?.Document;
            // Captured before the refresh so the code can tell when a document has appeared or
            // gone away.
            var hadDocument = _project.HasDocument;
            _project.Refresh(document, _app?.Application?.VersionNumber, InDocument);

            // Re-runs the version and project checks on every cached card, because the open
            // project and its Revit version may have changed.
            foreach (var card in _cards.Values)
                ApplyState(card);

            if (InDocument)
            {
                // Записи, которых больше нет в документе, не должны воскресать.
                _documentEntries.Clear();
                // In the document view the cards are rebuilt from the new snapshot, so _current is
                // cleared too; otherwise it would point at a discarded card.
                _cards.Clear();
                _current = null;
                BuildNodes();
            }
            else if (hadDocument != _project.HasDocument)
            {
                RebuildSourceList(Sources());
            }

            // The Load button depends on whether a document is open, so the footer is refreshed in
            // every branch.
            UpdateFooter();
        }
        catch (Exception ex)
        {
            BrasanixLog.Write("library: снимок проекта не обновился: " + ex.Message);
        }
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_timer != null) return; // повторное срабатывание вкладки — без дублей

        BrasanixTheme.Register(Resources);
        // Read before any defaults are applied; each later step can only set it to true, and a
        // true value leads to saving the config.
        var firstRun = LibraryConfig.FirstRun;
        _config = firstRun ? LibraryConfig.CreateDefault(_app?.Application?.VersionNumber) : LibraryConfig.Load();

        // Семейный стандарт Revit ставит по умолчанию — без него в старом файле
        // панель была бы пустой, и пользователь не понял бы, что шестерёнка есть.
        var version = _app?.Application?.VersionNumber;
        // A saved config with no sources takes over the default sources and is treated as a first
        // run, so it gets saved and can receive a default active key.
        if (!firstRun && _config.Sources.Count == 0)
        {
            var defaults = LibraryConfig.CreateDefault(version);
            if (defaults.Sources.Count > 0)
            {
                _config.Sources = defaults.Sources;
                _config.Active = 0;
                firstRun = true;
            }
        }
        // A true result is treated like a first run, so the adjusted config is saved below.
        if (_config.EnsureStandardLibrary(version))
            firstRun = true;

        // При первом запуске открываем стандартную библиотеку Revit.
        if (firstRun && _config.ActiveKey.Length == 0)
        {
            var standard = LibraryConfig.StandardLibrary(version);
            if (standard != null)
                _config.ActiveKey = standard.TrimEnd(Path.DirectorySeparatorChar);
        }

        // The config is written only when one of the steps above changed it.
        if (firstRun) _config.Save();

        ApplyView();
        // The 400 ms interval drives project refreshes, header updates and card updates while
        // metadata is being read.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        _timer.Tick += (_, _) => Tick();
        _timer.Start();

        // The folder scan starts first and runs in the background, so RefreshProject does not wait
        // for it.
        OpenActiveSource();
        RefreshProject();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        _timer?.Stop();
        // Clearing _timer lets the next Loaded event run the full setup again: config, timer and
        // source.
        _timer = null;
        _index.StopMeta(); // чтение файлов не должно дожить до закрытия документа
    }

    /// <summary>Окно Brasanix закрылось — чтение метаданных больше не нужно.</summary>
    public void Shutdown()
    {
        // Unlike OnUnloaded this leaves _timer set, so a later Loaded event returns at its guard;
        // it also stops the banner timer.
        _timer?.Stop();
        _bannerTimer?.Stop();
        _index.StopMeta(); // читает каждый файл библиотеки; без этого оно дожило бы
    }                      // до закрытия документа

    /// <summary>Раз в 400 мс: рабочий набор проекта перечитывается по просьбе документа,
    /// шапка обновляется, а пока индекс дочитывается — и видимые карточки.</summary>
    private void Tick()
    {
        try
        {
            if (_projectDirty)
            {
                // The flag is cleared before the refresh, so a request that arrives during
                // RefreshProject is picked up on the next tick.
                _projectDirty = false;
                RefreshProject();
            }

            UpdateHeader();
            // When the index is not reading metadata the header update is all a tick does besides
            // the project check.
            if (!_index.Scanning) return;

            // Пока индекс дочитывается, обновляем видимые карточки.
            foreach (var folder in _nodes.OfType<FamiliesNode>())
                foreach (var card in folder.Cards)
                {
                    // Cards whose metadata has not arrived yet are left as they are until a later
                    // tick.
                    if (!card.Entry.MetaReady) continue;
                    // Type chips are built the first time types arrive; after that the card is
                    // only refreshed so existing chip states survive.
                    if (card.Types.Count == 0 && card.Entry.Types.Count > 0)
                        card.FillTypes(card.Entry.Types);
                    else
                        card.Refresh();
                    ApplyState(card);
                }
        }
        catch (Exception ex)
        {
            BrasanixLog.Write("library: обновление панели упало: " + ex.Message);
        }
    }

    /// <summary>Все настроенные источники, затем папка семейств проекта, «В проекте»,
    /// «Избранное» и «Недавние».</summary>
    private List<LibrarySource> Sources()
    {
        // A copy, so the built-in entries added below never end up in the config's list.
        var real = new List<LibrarySource>(_config.Sources);
        // Example: with configured A and B, a project Families folder F and an open document, the
        // result is A, B, F, "in project", favourites, recent.
        if (_config.ProjectFolder)
        {
            var near = ProjectFamiliesFolder();
            // Skipped when the same folder is already configured, compared with PathEquals so a
            // trailing slash makes no difference.
            if (near != null && real.All(s => !PathEquals(s.Path, near.Path)))
                real.Add(near);
        }

        if (_project.HasDocument)
            real.Add(new LibrarySource
            {
                Name = "В проекте",
                Path = _project.DocumentTitle + " · семейства документа",
                Kind = SourceKind.Document,
                ReadOnly = true
            });

        // Избранное и Недавние — всегда последними: это удобства, а не источник.
        real.Add(new LibrarySource
        {
            Name = "Избранное",
            Path = "папки, отмеченные звездой",
            Kind = SourceKind.Favorites,
            ReadOnly = true
        });
        real.Add(new LibrarySource
        {
            Name = "Недавние",
            Path = "последние загруженные семейства",
            Kind = SourceKind.Recent,
            ReadOnly = true
        });
        return real;
    }

    /// <summary>Какой источник открыть: по сохранённому ключу, иначе по сдвигу от
    /// первой настоящей папки.</summary>
    private int ActiveIndex(List<LibrarySource> sources)
    {
        // Sources() appends favourites and recent unconditionally, so this guard matters only for
        // a list passed in from elsewhere.
        if (sources.Count == 0) return -1;

        // Сначала — по сохранённому ключу источника.
        if (_config.ActiveKey.Length > 0)
        {
            // A saved key wins over the numeric offset; keys are compared ignoring case.
            var found = sources.FindIndex(s => string.Equals(s.Key, _config.ActiveKey, StringComparison.OrdinalIgnoreCase));
            if (found >= 0) return found;
        }

        var first = sources.FindIndex(s => !s.IsVirtual);
        if (first < 0) return 0; // остались только виртуальные — открываем первый
        // Example: if the first real source is at position 0 and Active is 1, the second entry
        // opens; with Active 9 in a six-entry list the index is clamped to 5, the last entry.
        return Math.Max(0, Math.Min(first + _config.Active, sources.Count - 1));
    }

    /// <summary>Путь до слэша на конце: «C:\X» и «C:\X\» — одна папка, но строками разные.</summary>
    private static bool PathEquals(string left, string right)
        => string.Equals((left ?? string.Empty).TrimEnd(Path.DirectorySeparatorChar),
                         (right ?? string.Empty).TrimEnd(Path.DirectorySeparatorChar),
                         StringComparison.OrdinalIgnoreCase);

    /// <summary>Папка «Families» рядом с файлом открытого документа, если она есть.</summary>
    private LibrarySource ProjectFamiliesFolder()
    {
        try
        {
            // A document that has never been saved has an empty PathName, and then there is no
            // folder to offer.
            var path = _app?.ActiveUIDocument?.Document?.PathName;
            if (string.IsNullOrEmpty(path)) return null;

            // Looks for a "Families" folder next to the project file, not inside it.
            var folder = Path.Combine(Path.GetDirectoryName(path) ?? string.Empty, "Families");
            if (!Directory.Exists(folder)) return null;

            return new LibrarySource
            {
                Name = "Папка проекта · Families",
                Path = folder,
                Kind = SourceKind.Local,
                IsProjectFolder = true
            };
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>Перечитать дерево выбранного источника. Файловый обход уходит на
    /// задачу — большая сеть иначе замораживала бы панель.
    /// Виртуальные «В проекте», «Избранное» и «Недавние» строятся без сканирования.</summary>
    /// <param name="forceMeta">Перечитать метаданные сразу, даже если порог ещё не
    /// наступил — для кнопки обновления, которую нажали после правок в файлах.</param>
    private void OpenActiveSource(bool forceMeta = false)
    {
        var sources = Sources();
        // The menu is rebuilt first so it marks the newly active source.
        RebuildSourceList(sources);

        // Чтение прошлого источника уже не нужно.
        _index.StopMeta();
        _cards.Clear();
        _open.Clear();
        _nodes.Clear();
        _current = null;
        _cursorItem = null;

        if (sources.Count == 0)
        {
            _index.Scan(null);
            BuildNodes();
            UpdateHeader();
            return;
        }

        // Math.Max turns the -1 from an empty list into 0.
        var active = Math.Max(0, ActiveIndex(sources));
        var source = sources[active];
        ShowSourceButton(source);
        // Hides a stale empty-state message while the new source loads.
        ShowEmpty(false);

        // Виртуальный источник — свои карточки из проекта или истории, без файловой системы.
        if (source.IsVirtual)
        {
            _virtualSource = source;
            _scanBusy = false;
            // Raising the generation makes a folder scan that is still running discard its result
            // when it reports back.
            unchecked { _scanGeneration++; } // вернулись с обычной папки — чужое чтение устарело

            // The favourites view draws folders from _index, which still holds the last scanned
            // folder source; every ancestor of a favourite folder is opened so the starred folders
            // are visible.
            if (source.Kind == SourceKind.Favorites)
                foreach (var path in FavoriteBranch()) _open.Add(path);

            // RefreshProject builds the nodes itself when the document view is active, so
            // BuildNodes is not called twice.
            if (source.Kind == SourceKind.Document)
                RefreshProject();
            else
                BuildNodes();

            UpdateHeader();
            UpdateFooter();
            return;
        }

        _virtualSource = null;
        // The generation is captured in a local so the callback can compare it with the current
        // counter.
        var generation = ++_scanGeneration;
        _scanBusy = true;
        UpdateHeader();

        Task.Run(() =>
        {
            // Scan runs on a thread-pool thread and returns the elapsed milliseconds; everything
            // that touches controls is posted back through OnUi.
            var ms = _index.Scan(source);

            OnUi(() =>
            {
                if (generation != _scanGeneration) return; // пока читали, выбрали другой источник
                _scanBusy = false;

                BrasanixLog.Write($"library: {source.Name} — {_index.Files.Count} файлов за {ms} мс");
                // After a scan the top-level folders start expanded.
                foreach (var folder in TopFolders()) _open.Add(folder);
                BuildNodes();
                UpdateHeader();
                // Metadata reading starts only after the tree is drawn; forceMeta comes from the
                // refresh button or the settings window.
                StartMetaIfDue(forceMeta);
            });
        });
    }

    /// <summary>Запустить дочитывание метаданных, если пришло время или его просят явно.</summary>
    private void StartMetaIfDue(bool force)
    {
        // Сигнал о завершении прилетает из фоновых задач, а UI — штука однопоточная.
        void Settled() => OnUi(() => { Tick(); UpdateHeader(); });

        // When reading is not due, only the header is updated so it can show MetaHeldNote.
        if (force || MetaIsDue())
            _index.StartMeta(_config.Threads, false, Settled);
        else
            UpdateHeader();
    }

    /// <summary>Пора ли дочитывать расширенные данные с диска или кэша.</summary>
    private bool MetaIsDue() => _config.IndexWhen switch
    {
        "manual" => false,
        "hourly" => _index.CacheAge >= TimeSpan.FromHours(1),
        _ => true // при запуске — сразу
    };

    /// <summary>Пояснение, почему часть файлов пока без категорий и типоразмеров.</summary>
    private string MetaHeldNote()
    {
        // Nothing to explain while reading is running or about to run.
        if (_index.Scanning || _scanBusy || MetaIsDue()) return null;

        var pending = _index.MetaPending;
        if (pending == 0) return null;

        // Example: manual mode with 1234 files pending gives "Обновление индекса — вручную: 1 234
        // файлов …".
        return (_config.IndexWhen == "manual" ? "Обновление индекса — вручную" : "Индекс обновляется раз в час")
            + ": " + Num(pending) + " файлов пока без категорий и типоразмеров. Кнопка ↺ дочитает их сейчас.";
    }

    private void RebuildSourceList(List<LibrarySource> sources)
    {
        // Computed against the same list, so the highlighted row matches what OpenActiveSource
        // opens.
        var active = ActiveIndex(sources);
        _sources.Clear();
        for (var index = 0; index < sources.Count; index++)
        {
            var source = sources[index];
            // SourcePick_Click resolves Index against a fresh Sources() list, so both lists have
            // to come out in the same order.
            _sources.Add(new SourceItem
            {
                Index = index,
                Name = source.Name,
                Path = source.Path,
                Title = source.Name + " · " + source.Path,
                Icon = IconOfSource(source),
                Active = index == active
            });
        }
    }

    private static string IconOfSource(LibrarySource source) => source.Kind switch
    {
        SourceKind.Document => "file",
        SourceKind.Favorites => "star",
        SourceKind.Recent => "rotate-ccw",
        _ => "folder"
    };

    /// <summary>Имя источника в самой кнопке — не только во всплывающем меню.</summary>
    private void ShowSourceButton(LibrarySource source)
    {
        // A null source shows a placeholder name and a tooltip pointing to the settings.
        SourceName.Text = source?.Name ?? "Библиотека не настроена";
        SourceIcon.Data = BrasanixIcons.Of(source == null ? "folder" : IconOfSource(source));
        SourceButton.ToolTip = source == null
            ? "Нажмите шестерёнку и добавьте папку с семействами"
            : "Сменить источник · " + source.Path;
    }

    /// <summary>Папки верхнего уровня — то, с чего открывается дерево.</summary>
    private IEnumerable<string> TopFolders()
        => _index.Folders.Where(f => f.IndexOf('/') < 0);

    /// <summary>Подпапки одного уровня глубже указанной.</summary>
    private IEnumerable<string> ChildFolders(string parent)
        => _index.Folders.Where(f => f.StartsWith(parent + "/", StringComparison.OrdinalIgnoreCase)
                                     && f.IndexOf('/', parent.Length + 1) < 0);

    /// <summary>Избранные папки и их родители — по ним строится дерево в «Избранном».</summary>
    private HashSet<string> FavoriteBranch()
    {
        // Example: the favourite "A/B/C" adds "A/B/C", "A/B" and "A"; the loop stops when no '/'
        // is left.
        var visible = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var favorite in _config.FavoriteFolders)
        {
            visible.Add(favorite);
            var cut = favorite.LastIndexOf('/');
            while (cut > 0)
            {
                var ancestor = favorite.Substring(0, cut);
                visible.Add(ancestor);
                cut = ancestor.LastIndexOf('/');
            }
        }
        return visible;
    }

    /// <summary>Семейства, лежащие прямо в этой папке (не в подпапках).</summary>
    private List<FamilyEntry> FamiliesIn(string folder)
        => _index.Files.Where(f => string.Equals(f.Folder, folder, StringComparison.OrdinalIgnoreCase)).ToList();

    /// <summary>Сколько семейств под папкой с учётом вложенных — для пометки «27».</summary>
    private int CountIn(string folder)
        => _index.Files.Count(f => string.Equals(f.Folder, folder, StringComparison.OrdinalIgnoreCase)
                                   || f.Folder.StartsWith(folder + "/", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Rebuilds the visible rows for the current mode in this order of precedence: document view,
    /// recent view, search over the index, then the folder tree (filtered to the favourite branch
    /// in the favourites view). The search branch also applies in the favourites view and searches
    /// the whole index.
    /// </summary>
    private void BuildNodes()
    {
        if (_building) return;
        _building = true;
        try
        {
            // Closes an open rename editor without committing it, because the card rows are about
            // to be rebuilt.
            EndRename();
            _nodes.Clear();

            if (InDocument)
            {
                BuildDocumentNodes();
                Reflow();
                return;
            }

            if (InRecent)
            {
                BuildRecentNodes();
                Reflow();
                return;
            }

            if (_query.Length > 0)
            {
                // Search results form one flat group at level 0, with each card showing its folder
                // path.
                var found = Search();
                if (found.Count > 0)
                    _nodes.Add(FamiliesNodeFor(found, 0, searching: true));
                ShowEmpty(found.Count == 0);
                Reflow();
                return;
            }

            // В избранном — только избранные папки и их родители.
            var branch = InFavorites ? FavoriteBranch() : null;

            foreach (var folder in TopFolders().Where(f => branch == null || branch.Contains(f)).ToList())
                AddFolder(folder, 0, branch);

            // Семейства верхнего уровня без папок — отдельным блоком без шапки.
            // В избранном им не место: они не лежат ни в какой отмеченной папке.
            var loose = FamiliesIn(string.Empty);
            // Root-level files are not shown in the favourites view, since they lie in no starred
            // folder.
            if (branch == null && loose.Count > 0)
                _nodes.Add(FamiliesNodeFor(loose, 0, searching: false));

            ShowEmpty(_nodes.Count == 0);
            Reflow();
        }
        finally
        {
            // Resetting in finally keeps a failed build from blocking every later rebuild.
            _building = false;
        }
    }

    /// <summary>Плоский список видимого — по нему идёт курсор стрелками.</summary>
    private void Reflow()
    {
        _flat.Clear();
        foreach (var node in _nodes)
        {
            // Folder rows and cards enter the cursor list; hint rows are skipped.
            if (node is FolderNode folder)
                _flat.Add(folder);
            else if (node is FamiliesNode group)
                _flat.AddRange(group.Cards);
        }

        // Cards come from the _cards cache and survive a rebuild, but folder rows are new objects,
        // so a cursor on a folder is dropped here; ToggleFolder puts it back with RestoreCursor.
        if (_cursorItem != null && !_flat.Contains(_cursorItem))
            SetCursor(null);

        UpdateFooter();
    }

    /// <summary>Семейства документа, сгруппированные по категориям. Поиск сужает по имени.</summary>
    private void BuildDocumentNodes()
    {
        // The search text narrows the document families by name, ignoring case with
        // current-culture rules.
        var needle = _query.Trim();
        var families = _project.Loaded
            .Where(f => needle.Length == 0 || f.Name.IndexOf(needle, StringComparison.CurrentCultureIgnoreCase) >= 0)
            .ToList();

        // One category row per category, sorted by name with current-culture rules.
        foreach (var group in families.GroupBy(f => f.Category).OrderBy(g => g.Key, StringComparer.CurrentCulture))
        {
            // The "cat:" prefix keeps category keys in _closed and in the favourite folders apart
            // from real folder paths.
            var path = "cat:" + group.Key;
            var open = !_closed.Contains(path);
            var node = new FolderNode
            {
                Path = path,
                Name = group.Key,
                IsRoot = true,
                Level = 0,
                Count = group.Count(),
                Open = open,
                Favorite = _config.FavoriteFolders.Contains(path),
                Title = "Категория " + group.Key + " · семейства, уже загруженные в проект"
            };
            _nodes.Add(node);
            // A collapsed category creates no cards, so its families are not added to the cache on
            // this pass.
            if (!open) continue;

            // Записи документа берутся из кэша — карточки переживают перестройку.
            var entries = group.Select(DocumentEntry).ToList();
            // CardFor creates and caches a card for each entry, so counting selections also
            // prepares the cards shown just below.
            node.SelectedCount = entries.Count(e => CardFor(e).Selected);
            _nodes.Add(FamiliesNodeFor(entries, 1, searching: false));
        }

        ShowEmpty(_nodes.Count == 0);
    }

    /// <summary>История загрузок — только те, что ещё лежат на диске; удалённые молча
    /// исчезают из списка. Поиск сужает и здесь.</summary>
    private void BuildRecentNodes()
    {
        var needle = _query.Trim();
        var entries = new List<FamilyEntry>();

        // Example: a recent path that no longer exists on disk yields no entry from the index
        // lookup or from MinimalEntry, so it is skipped.
        foreach (var path in _config.Recent)
        {
            // An entry from the index is preferred because it carries metadata; MinimalEntry is
            // used only for files outside the current index.
            var entry = _index.Files
                .FirstOrDefault(f => string.Equals(f.Path, path, StringComparison.OrdinalIgnoreCase))
                        ?? MinimalEntry(path);
            if (entry == null) continue;
            if (needle.Length > 0 && entry.Name.IndexOf(needle, StringComparison.CurrentCultureIgnoreCase) < 0) continue;
            entries.Add(entry);
        }

        // The recent order is not kept on screen: FamiliesNodeFor sorts the entries by the
        // configured sort.
        if (entries.Count > 0)
            _nodes.Add(FamiliesNodeFor(entries, 0, searching: false));

        ShowEmpty(entries.Count == 0);
    }

    /// <summary>Запись только по пути — размер и дата из файла, остальное при загрузке
    /// восстановится, как у любого другого пути из библиотеки.</summary>
    private static FamilyEntry MinimalEntry(string path)
    {
        try
        {
            var info = new FileInfo(path);
            // A missing file gives null, and the caller drops it from the list.
            if (!info.Exists) return null;
            return new FamilyEntry
            {
                Path = path,
                Name = Path.GetFileNameWithoutExtension(path),
                Folder = string.Empty,
                Size = info.Length,
                Modified = info.LastWriteTime
            };
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>Запись семейства документа по его имени: уже известная возвращается
    /// с обновлёнными счётчиками размещения, иначе создаётся и кэшируется.</summary>
    private FamilyEntry DocumentEntry(DocumentFamily family)
    {
        // The "doc:" key makes the entry's Path distinct from any disk path in _cards.
        var key = "doc:" + family.Name;
        if (_documentEntries.TryGetValue(key, out var entry))
        {
            // A cached entry updates only the placement counts; Types, Editable and DocumentId
            // stay as first built until the cache is cleared.
            entry.Placed = family.Placed;
            entry.PlacedByType = family.PlacedByType;
            return entry;
        }

        entry = new FamilyEntry
        {
            Path = key,
            Name = family.Name,
            Folder = family.Category,
            Category = family.Category,
            Types = family.Types.ToList(),
            MetaReady = true,
            FromDocument = true,
            DocumentId = family.Id,
            Editable = family.Editable,
            Placed = family.Placed,
            PlacedByType = family.PlacedByType
        };
        _documentEntries[key] = entry;
        return entry;
    }

    /// <summary>Папка, а если она открыта — её подпапки и семейства.</summary>
    private void AddFolder(string path, int depth, HashSet<string> branch)
    {
        // The display name is the last path segment: "Doors/Metal" shows as "Metal".
        var name = path.Contains("/") ? path.Substring(path.LastIndexOf('/') + 1) : path;
        var open = _open.Contains(path);

        var source = _index.Source;
        var folder = new FolderNode
        {
            Path = path,
            Name = name,
            IsRoot = depth == 0,
            Level = depth,
            Count = CountIn(path),
            Open = open,
            Favorite = _config.FavoriteFolders.Contains(path),
            Title = source == null ? path : Path.Combine(source.Path, path.Replace('/', Path.DirectorySeparatorChar))
        };

        // Сколько отмеченных семейств под папкой.
        folder.SelectedCount = _index.Files.Where(f =>
                f.Folder.Equals(path, StringComparison.OrdinalIgnoreCase)
                || f.Folder.StartsWith(path + "/", StringComparison.OrdinalIgnoreCase))
            .Count(f => CardFor(f).Selected);

        _nodes.Add(folder);
        if (!open) return; // содержимое закрытой папки не выделяем вовсе

        // In the favourites view only subfolders on a starred branch are drawn.
        var children = ChildFolders(path).Where(c => branch == null || branch.Contains(c)).ToList();
        foreach (var child in children)
            AddFolder(child, depth + 1, branch);

        // Files come after subfolders, one level deeper than the folder row.
        var here = FamiliesIn(path);
        if (here.Count > 0)
            _nodes.Add(FamiliesNodeFor(here, depth + 1, searching: false));
        else if (children.Count == 0)
            _nodes.Add(new HintNode { Level = depth + 1, Text = "в папке нет .rfa" }); // пустые не углубляем
    }

    private FamiliesNode FamiliesNodeFor(IEnumerable<FamilyEntry> entries, int depth, bool searching)
    {
        var node = new FamiliesNode { Tiles = _config.Tiles, Level = depth };

        foreach (var entry in Sorted(entries))
        {
            var card = CardFor(entry);
            // Reapplied because a cached card may predate a change of the sub-line setting.
            card.SubLineMode = _config.SubLine;
            // Example: in search results the folder "Doors/Metal" is shown as "Doors / Metal";
            // outside search the line is empty.
            card.PathLine = searching ? entry.Folder.Replace("/", " / ") : string.Empty;
            node.Cards.Add(card);
        }

        // Previews are fetched only in tile mode with previews enabled.
        if (_config.Preview && _config.Tiles)
            LoadPreviews(node.Cards.ToList());

        return node;
    }

    /// <summary>
    /// Date and size sort newest and largest first; "name" and any unknown value sort by name
    /// ascending.
    /// </summary>
    private IEnumerable<FamilyEntry> Sorted(IEnumerable<FamilyEntry> entries) => _config.Sort switch
    {
        "date" => entries.OrderByDescending(e => e.Modified),
        "size" => entries.OrderByDescending(e => e.Size),
        _ => entries.OrderBy(e => e.Name, StringComparer.CurrentCulture)
    };

    /// <summary>У одного файла — всегда одна карточка, чтобы выделение и галочки
    /// переживали перестройку дерева.</summary>
    private FamilyCard CardFor(FamilyEntry entry)
    {
        // Returning the cached card keeps its selection, checked types and preview through tree
        // rebuilds.
        if (_cards.TryGetValue(entry.Path, out var existing)) return existing;

        var card = new FamilyCard(entry)
        {
            Favorite = _config.Favorites.Contains(entry.Name),
            Disabled = entry.NewerThanRevit(_project.RevitVersion),
            SubLineMode = _config.SubLine
        };
        // Types already known from the cache appear at once instead of waiting for the next tick.
        if (entry.Types.Count > 0)
            card.FillTypes(entry.Types); // кэш и расширенный обход — мгновенно, без вспышки «их несколько»
        ApplyState(card);
        _cards[entry.Path] = card;
        return card;
    }

    /// <summary>Пометка карточки: файл новее текущего Revit, расходится с проектом
    /// или лежит только в облаке.</summary>
    private void ApplyState(FamilyCard card)
    {
        // Recomputed on each call because the Revit version changes with the open project.
        card.Disabled = card.Entry.NewerThanRevit(_project.RevitVersion);
        if (card.Disabled)
        {
            card.Note = "Сохранено в Revit " + card.Entry.Version + " — новее текущего, загрузка невозможна";
            // A card that cannot be loaded also leaves the batch.
            if (card.Selected) card.Selected = false;
            return;
        }

        var state = _project.StateOf(card.Entry, out var note);
        // A project-state note is shown only for Outdated; otherwise the cloud-only note is shown,
        // or nothing.
        var hasNote = state == ProjectState.Outdated;
        card.Note = hasNote ? note : (card.Entry.CloudOnly ? "Файл лежит только в облаке — загрузка сначала его скачает" : string.Empty);
    }

    private List<FamilyEntry> Search()
    {
        var needle = _query.Trim();
        // Take(400) keeps the first 400 matches in index order; sorting happens afterwards, inside
        // that set.
        return _index.Files.Where(f => f.Name.IndexOf(needle, StringComparison.CurrentCultureIgnoreCase) >= 0)
                   .Take(400)
                   .ToList(); // дерево в 30+ тыс. файлов — без предела один символ вешал панель
    }

    /// <summary>Только для карточек без картинки и не больше 120 за раз — без
    /// этого открытие папки читало бы сотни файлов.</summary>
    private void LoadPreviews(List<FamilyCard> cards)
    {
        // Skips cards that already have a picture, cloud-only files (reading would download them)
        // and document entries, which have no file.
        var pending = cards.Where(c => !c.HasPreview && !c.Entry.CloudOnly && !c.Entry.FromDocument).Take(120).ToList();
        if (pending.Count == 0) return;

        // Files are read one after another on a single background task; each decoded image is
        // posted back to the UI thread separately.
        Task.Run(() =>
        {
            foreach (var card in pending)
            {
                byte[] png;
                try
                {
                    png = RfaFile.ExtractPng(RfaFile.ReadPreview(card.Entry.Path));
                }
                catch (Exception)
                {
                    continue; // битый файл — карточка так и останется в буквах
                }
                if (png == null) continue;

                // Картинку декодируем на потоке панели; сбой одной не мешает остальным.
                Dispatcher.BeginInvoke(() =>
                {
                    try { card.Preview = Decode(png); }
                    catch (Exception) { /* повреждённая картинка — карточка останется в буквах */ }
                }, System.Windows.Threading.DispatcherPriority.Background);
            }
        });
    }

    private static ImageSource Decode(byte[] png)
    {
        using var stream = new MemoryStream(png);
        var bitmap = new System.Windows.Media.Imaging.BitmapImage();
        bitmap.BeginInit();
        // OnLoad reads the whole stream during EndInit, so the bitmap stays valid after the using
        // block disposes the stream.
        bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        bitmap.StreamSource = stream;
        bitmap.EndInit();
        // A frozen bitmap cannot be changed and can be shared between threads.
        bitmap.Freeze();
        return bitmap;
    }

    // ---- Шапка: источник и поиск ----------------------------------------------

    /// <summary>Состояние шапки: индикатор чтения папки, плейсхолдер и пометка
    /// ограничения поиска.</summary>
    private void UpdateHeader()
    {
        UpdateIndexBar();

        // During a folder read the source button keeps what OpenActiveSource showed.
        if (!_scanBusy) ShowSourceButton(CurrentSource);

        var searching = _query.Length > 0;
        SearchPlaceholder.Visibility = searching ? Visibility.Collapsed : Visibility.Visible;
        SearchHint.Visibility = searching ? Visibility.Collapsed : Visibility.Visible;
        BtnClearSearch.Visibility = searching ? Visibility.Visible : Visibility.Collapsed;
        SearchShell.Tag = searching ? "on" : null;

        // While the index is reading, the note explains that search covers only the files read so
        // far; otherwise it may explain held-back metadata.
        var note = _index.Scanning
            ? "Ищем по " + Num(_index.MetaDone) + " из " + Num(_index.MetaTotal) + " — индекс ещё достраивается"
            : MetaHeldNote();
        SearchNote.Text = note ?? string.Empty;
        SearchNote.Visibility = note == null ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>Полоска чтения индекса видна, только пока идёт чтение.</summary>
    private void UpdateIndexBar()
    {
        // The bar shows during the folder read and during metadata reading.
        var busy = _index.Scanning || _scanBusy;
        IndexBar.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        BtnRefresh.IsEnabled = !busy;
        BtnRefresh.ToolTip = busy ? "Читаю папку…" : "Перечитать библиотеку (с Shift — собрать индекс заново)";
        if (!busy) return;

        // During the folder read no count is known, so only a label is shown.
        IndexText.Text = _scanBusy
            ? "читаю папку"
            : "индекс " + Num(_index.MetaDone) + " / " + Num(_index.MetaTotal);

        // Example: bar 200 px wide, label 60 px gives a 132 px track; 50 of 200 files done fills
        // 0.25 × 132 = 33 px.
        var width = Math.Max(0, IndexBar.ActualWidth - IndexText.ActualWidth - 8);
        // Math.Max(1, …) avoids dividing by zero before the total is known, and Math.Min keeps the
        // fill within the track.
        var fraction = Math.Min(1.0, (double)_index.MetaDone / Math.Max(1, _index.MetaTotal));
        IndexFill.Width = _scanBusy ? 0 : fraction * width;
    }

    /// <summary>Число с пробелами между тысячами.</summary>
    private static string Num(int value)
        => value.ToString("### ### ##0", CultureInfo.InvariantCulture).Trim();

    // ---- Подвал: кнопка загрузки и состав ------------------------------------

    private List<FamilyCard> SelectedCards()
        => _cards.Values.Where(c => c.Selected && !c.Disabled).ToList();

    private void UpdateFooter()
    {
        var selected = SelectedCards();

        // While the queue runs, the busy block replaces the footer and the rest is left for
        // UpdateBusy.
        var busy = _queue != null && _queue.Busy;
        BusyBlock.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        IdleBlock.Visibility = busy ? Visibility.Collapsed : Visibility.Visible;
        if (busy) return;

        // Loading needs both a selection and an open document.
        var ready = selected.Count > 0 && _project.HasDocument;
        BtnLoad.Content = selected.Count > 0 ? "Загрузить (" + selected.Count + ")" : "Загрузить";
        BtnLoad.IsEnabled = ready;
        BtnLoadMore.IsEnabled = ready;
        BtnLoad.ToolTip = InDocument ? "Перезагрузить отмеченные из библиотеки" : "Загружает в проект, не размещая. Чтобы сразу поставить в модель — двойной клик по строке.";

        if (!_project.HasDocument)
            FooterHint.Text = "Откройте проект — тогда семейства можно будет загружать. Библиотеку можно смотреть и без него.";
        else if (selected.Count == 0)
            FooterHint.Text = "Клик — выделить, двойной клик — загрузить и разместить в модели. Галочки копят пакет для кнопки внизу.";
        else
            FooterHint.Text = "Уйдёт в проект: семейств " + selected.Count + " · типоразмеров " + WillTypes(selected) + ". Двойной клик по строке — загрузить и разместить её одну.";
    }

    /// <summary>Сколько типоразмеров уйдёт в проект в сумме: у карточки с отмеченными —
    /// их число, у остальных — все известные.</summary>
    private static int WillTypes(IEnumerable<FamilyCard> cards)
        => cards.Sum(c => c.CheckedTypes.Count > 0 ? c.CheckedTypes.Count : Math.Max(c.Types.Count, c.Entry.TypeCount));

    // ---- Пустое состояние -----------------------------------------------------

    private void ShowEmpty(bool empty)
    {
        EmptyState.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        if (!empty) return;

        // The action button is shown only for the "nothing found" case.
        EmptyAction.Visibility = _query.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

        // Checks run in order: search text, the three built-in views, no source, unavailable
        // source, then an empty folder.
        if (_query.Length > 0)
        {
            EmptyTitle.Text = "Ничего не найдено";
            EmptyText.Text = "Измените запрос или выберите другой источник";
        }
        else if (InDocument)
        {
            EmptyTitle.Text = "В проекте нет семейств";
            EmptyText.Text = "В открытом документе пока ни одного загружаемого семейства. Выберите библиотеку и загрузите нужные";
        }
        else if (InFavorites)
        {
            EmptyTitle.Text = "Избранных папок нет";
            EmptyText.Text = "Отметьте папку звездой в дереве библиотеки — она появится здесь";
        }
        else if (InRecent)
        {
            EmptyTitle.Text = "Пока ничего не загружали";
            EmptyText.Text = "Здесь копятся семейства, которые вы загружали в проекты";
        }
        else if (_index.Source == null)
        {
            EmptyTitle.Text = "Библиотека пока пустая";
            EmptyText.Text = "Не нашлось ни стандартной библиотеки Revit, ни семейств в папке «Загрузки». Откройте настройки и укажите свою папку";
        }
        else if (!_index.Source.Available)
        {
            EmptyTitle.Text = "Источник недоступен";
            EmptyText.Text = "Папка «" + _index.Source.Path + "» не отвечает. Проверьте сеть или выберите другой источник";
        }
        else
        {
            EmptyTitle.Text = "В папке нет .rfa";
            EmptyText.Text = "В выбранной папке нет файлов семейств. Выберите другую в дереве или смените источник";
        }
    }

    private void UpdateBusy()
    {
        // Before Attach there is no queue to report on.
        if (_queue == null) return;
        var busy = _queue.Busy;

        BusyBlock.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        IdleBlock.Visibility = busy ? Visibility.Collapsed : Visibility.Visible;

        if (busy)
        {
            BusyTitle.Text = _lastPlace ? "Загрузка и размещение" : "Загрузка в проект";
            // Example: 3 of 10 done shows "4 из 10" for the item in progress; Math.Min keeps the
            // last item at "10 из 10".
            BusyDetail.Text = _queue.Current + " · " + Math.Min(_queue.Done + 1, _queue.Total) + " из " + _queue.Total;
            var progress = _queue.Total > 0 ? (double)_queue.Done / _queue.Total : 0;
            // The bar width is the finished fraction of the block's current width.
            BusyFillBar.Width = Math.Max(0, progress * Math.Max(0, BusyBlock.ActualWidth));
        }

        UpdateFooter();
    }

    /// <summary>Результат серии. Отказы остаются строкой в баннере — стену диалогов не
    /// показываем, на сотню файлов она перекрыла бы Revit целиком.</summary>
    private void ShowSummary(List<LoadResult> results)
    {
        var ok = results.Count(r => r.Ok);
        var failed = results.Where(r => !r.Ok).ToList();
        var cancelled = _queue != null && _queue.Cancelled;
        // Read later by the Select headline as the number of instances selected in the model.
        _lastCount = results.Sum(r => r.Count); // сколько показано в модели

        var headline = Headline(cancelled, ok, failed.Count);
        // Up to four failures are listed as "name — problem"; with no failures the text explains
        // the action.
        var detail = failed.Count > 0
            ? string.Join(". ", failed.Take(4).Select(r => r.Name + " — " + r.Problem))
            : BannerBody();

        // Баннер удаления не гаснет сам, пока на нём кнопка отмены.
        ShowBanner(headline, detail, warn: failed.Count > 0 | cancelled);
        // ShowBanner hides the undo button, so it is shown again here after a delete that removed
        // at least one family.
        BtnUndo.Visibility = _lastAction == FamilyAction.Delete && ok > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (BtnUndo.Visibility == Visibility.Visible) HideBannerLater(auto: false);

        // После пакетной загрузки снимаем галочки — иначе уже загруженное набиралось бы заново.
        if (_batch)
            foreach (var card in SelectedCards())
                card.Selected = false;

        // Recent files are recorded before the project is marked dirty; the next tick then rereads
        // the project and updates the card notes.
        RememberLoaded(results);
        MarkProjectDirty();
        UpdateFooter();
        BrasanixLog.Write("library: " + _lastAction + " завершено — успешно " + ok + ", отказов " + failed.Count);
    }

    /// <summary>Размещение закончилось — поправить текст баннера.</summary>
    private void PlacementDone()
    {
        // Rewrites the text only while the banner of a placing load is still on screen.
        if (!_lastPlace || ResultBanner.Visibility != Visibility.Visible) return;
        BannerText.Text = "Семейство в проекте, расстановка закончена. Чтобы поставить ещё — двойной клик по строке.";
    }

    private void ShowBanner(string title, string text, bool warn)
    {
        ResultBanner.Visibility = Visibility.Visible;
        // Success and warning differ only in theme brush keys and icon.
        ResultBanner.Background = BrasanixTheme.Brush(Resources, warn ? "WarnTint" : "OkTint");
        ResultBanner.BorderBrush = BrasanixTheme.Brush(Resources, warn ? "WarnLine" : "OkLine");
        BannerTitle.Foreground = BrasanixTheme.Brush(Resources, warn ? "SevWarn" : "SevOk");
        BannerIcon.Stroke = BrasanixTheme.Brush(Resources, warn ? "SevWarn" : "SevOk");
        BannerIcon.Data = BrasanixIcons.Of(warn ? "triangle-alert" : "circle-check");
        BannerTitle.Text = title;
        BannerText.Text = text;
        BtnUndo.Visibility = Visibility.Collapsed;

        // Success banners hide after BannerLife; warnings stay until closed.
        HideBannerLater(auto: !warn);
    }

    /// <summary>Баннер гаснет сам, пока пользователь его не читает — иначе он так
    /// и остался бы; а ошибке просят не мигать, её стоит увидеть отчётливо.</summary>
    private void HideBannerLater(bool auto)
    {
        if (_bannerTimer == null)
        {
            // Created once; later calls reuse the same timer.
            _bannerTimer = new DispatcherTimer { Interval = BannerLife };
            _bannerTimer.Tick += (_, _) =>
            {
                _bannerTimer.Stop();
                ResultBanner.Visibility = Visibility.Collapsed;
            };
        }

        // Stopping first restarts the countdown from zero; with auto false the banner stays until
        // closed.
        _bannerTimer.Stop();
        if (auto) _bannerTimer.Start();
    }

    /// <summary>Пока курсор на баннере, таймер не считает — иначе кнопку отмены
    /// не успеть нажать на большом исходе.</summary>
    private void Banner_Enter(object sender, System.Windows.Input.MouseEventArgs e)
        => _bannerTimer?.Stop();

    private void Banner_Leave(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (_bannerTimer == null || ResultBanner.Visibility != Visibility.Visible) return;
        // A banner with the undo button never starts the timer on leave.
        if (BtnUndo.Visibility == Visibility.Visible) return; // кнопка отмены не должна пропадать
        _bannerTimer.Start();
    }

    /// <summary>
    /// The default arm covers plain loads and depends on whether placement followed.
    /// </summary>
    private string BannerBody() => _lastAction switch
    {
        FamilyAction.Delete => "Экземпляры удалились вместе с семейством. Вернуть — кнопкой рядом или Ctrl+Z.",
        FamilyAction.NewType => "Это копия существующего типоразмера — размеры задайте в свойствах типа.",
        FamilyAction.Rename => "Изменилось имя в проекте. Файл на диске остался прежним.",
        FamilyAction.Edit => "Открыта рабочая копия семейства. Правки вернутся в проект кнопкой «Загрузить в проект» редактора семейств.",
        FamilyAction.OpenFile => "Это файл с диска. В проект он попадёт только командой «Загрузить в проект».",
        FamilyAction.Undo when _lastDeleted.Length > 0 => "«" + _lastDeleted + "» вернулось в проект вместе с экземплярами.",
        FamilyAction.Undo => "Последнее действие отменено.",
        FamilyAction.Select => (_lastType.Length > 0 ? "Типоразмер «" + _lastType + "». " : string.Empty)
            + "Вид не менялся: часть экземпляров может стоять на других этажах и на этом виде не подсветиться.",
        _ => _lastPlace ? "Семейства загружены, курсор готов к размещению в модели." : "Всё ушло в проект одной транзакцией."
    };

    /// <summary>Свой заголовок под своё действие — самый частый случай «Загружено N».</summary>
    private string Headline(bool cancelled, int ok, int failed) => _lastAction switch
    {
        FamilyAction.Delete => "Удалено из проекта: " + ok,
        FamilyAction.NewType => ok > 0 ? "Типоразмер создан" : "Типоразмер не создан",
        FamilyAction.Rename => ok > 0 ? "Семейство переименовано" : "Переименовать не вышло",
        FamilyAction.Edit or FamilyAction.OpenFile => ok > 0 ? "Открыто в редакторе семейств" : "Открыть не вышло",
        FamilyAction.Undo => ok > 0 ? "Удаление отменено" : "Отменить не вышло",
        FamilyAction.Select => ok > 0 ? "Выделено в модели: " + _lastCount : "Выделять нечего",
        _ => cancelled ? "Отменено. Загружено: " + ok
            : failed <= 0 ? "Загружено: " + ok
                          : "Загружено: " + ok + ", пропущено: " + failed
    };

    /// <summary>Успешно загруженные файлы попадают в «Недавние».</summary>
    private void RememberLoaded(IEnumerable<LoadResult> results)
    {
        // Only plain loads are recorded; edits, deletes and selections do not go to recent.
        if (_lastAction != FamilyAction.Load) return;

        var changed = false;
        foreach (var result in results.Where(r => r.Ok && !string.IsNullOrEmpty(r.Path)))
        {
            _config.Remember(result.Path);
            changed = true;
        }

        // The config is saved once after the loop, not per file.
        if (changed) _config.Save();
    }

    // ---- Таб-список источников ----

    /// <summary>Открыть или закрыть меню источников. Щелчок по кнопке закрывает меню
    /// раньше, чем кнопка его обработает, — такой щелчок меню заново не открывает.</summary>
    private void SourceMenu_Click(object sender, RoutedEventArgs e)
    {
        // Example: a click on the button while the popup is open first closes the popup (stamping
        // _sourceClosed) and then arrives here within 250 ms, so the menu stays closed instead of
        // reopening.
        var recentlyClosed = (DateTime.UtcNow - _sourceClosed).TotalMilliseconds < 250;
        // The toggle button has already flipped IsChecked before Click, so a checked state means
        // the user asked to open.
        var open = SourceButton.IsChecked == true && !recentlyClosed;
        SourceButton.IsChecked = open;
        SourceMenu.IsOpen = open;
        SourceChevron.Data = BrasanixIcons.Of(open ? "chevron-up" : "chevron-down");
    }

    private void SourceMenu_Closed(object sender, EventArgs e)
    {
        _sourceClosed = DateTime.UtcNow;
        SourceButton.IsChecked = false;
        SourceChevron.Data = BrasanixIcons.Of("chevron-down");
    }

    private void SourcePick_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement element || element.DataContext is not SourceItem picked) return;
        e.Handled = true;
        SourceMenu.IsOpen = false;

        var sources = Sources();
        // The index refers to a freshly built Sources() list; an index outside it is ignored.
        if (picked.Index < 0 || picked.Index >= sources.Count) return;

        _config.ActiveKey = sources[picked.Index].Key;
        // Active stores how many non-built-in sources precede the pick, for ActiveIndex's fallback
        // when the key is not found. Example: two real folders before the picked entry give Active
        // = 2.
        _config.Active = Math.Max(0, sources.Take(picked.Index).Count(s => !s.IsVirtual));
        _config.Save();
        OpenActiveSource();
    }

    // ---- Плитки / список ----

    private void ViewTiles_Click(object sender, RoutedEventArgs e) => SetView(tiles: true);

    private void ViewList_Click(object sender, RoutedEventArgs e) => SetView(tiles: false);

    private void SetView(bool tiles)
    {
        if (tiles == _config.Tiles)
        {
            ApplyView(); // ToggleButton уже провернул состояние — верну на место
            return;
        }

        _config.Tiles = tiles;
        _config.Save();
        ApplyView();
        // The nodes are rebuilt so cards switch between tile and list groups.
        BuildNodes();
    }

    private void ApplyView()
    {
        BtnTiles.IsChecked = _config.Tiles;
        BtnList.IsChecked = !_config.Tiles;
    }

    /// <summary>Свернуть все папки.</summary>
    private void Collapse_Click(object sender, RoutedEventArgs e)
    {
        // In the document view every shown category is marked collapsed; elsewhere clearing _open
        // collapses the whole tree, top-level folders included.
        if (InDocument)
            foreach (var node in _nodes.OfType<FolderNode>()) _closed.Add(node.Path);
        else
            _open.Clear();

        BuildNodes();
    }

    // ---- Поиск ----

    private void Search_Changed(object sender, TextChangedEventArgs e)
    {
        // Every keystroke rebuilds the tree; a search in a large index is capped by Search().
        _query = SearchBox.Text ?? string.Empty;
        BuildNodes();
        UpdateHeader();
    }

    private void ClearSearch_Click(object sender, RoutedEventArgs e)
    {
        // Setting the text fires Search_Changed, which does the rebuild.
        SearchBox.Text = string.Empty;
    }

    // ---- Папки -------------------------------------------------------------

    private void Folder_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement element || element.DataContext is not FolderNode folder) return;
        e.Handled = true; // иначе событие уходило бы в TreeScroll и курсор ставился дважды
        ToggleFolder(folder);
    }

    private void ToggleFolder(FolderNode folder)
    {
        // Document categories are open unless listed in _closed; folders are closed unless listed
        // in _open.
        var target = InDocument ? _closed : _open;
        if (target.Contains(folder.Path))
            target.Remove(folder.Path);
        else
            target.Add(folder.Path);
        // The rebuild replaces the folder row, so Reflow drops the cursor and RestoreCursor finds
        // the new row by its path.
        SetCursor(folder);
        BuildNodes();
        RestoreCursor(folder.Path);
    }

    private void FolderFav_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement element || element.DataContext is not FolderNode folder) return;
        e.Handled = true;

        // The row is updated in place; outside the favourites view no rebuild is needed.
        folder.Favorite = !folder.Favorite;
        if (folder.Favorite)
            _config.FavoriteFolders.Add(folder.Path);
        else
            _config.FavoriteFolders.Remove(folder.Path);
        _config.Save();

        if (InFavorites) BuildNodes(); // в самом избранном убранное исчезает сразу
    }

    private void Folder_Context(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement element || element.DataContext is not FolderNode folder) return;
        e.Handled = true;

        var menu = NewMenu();
        // The menu reuses the button handlers with the original sender so they find the same
        // FolderNode.
        menu.Items.Add(Item("Свернуть все папки", "chevrons-down-up", () => Collapse_Click(sender, e)));
        // A fresh RoutedEventArgs is passed because the handler sets Handled on it.
        menu.Items.Add(Item(folder.Favorite ? "Убрать папку из избранного" : "Папку в избранное", "star", () => FolderFav_Click(sender, new RoutedEventArgs())));
        menu.Items.Add(Sep());
        menu.Items.Add(Item("Выгрузить список в CSV", "upload", ExportCsv));

        menu.PlacementTarget = sender as UIElement;
        menu.IsOpen = true;
    }

    // ---- Карточки ----

    /// <summary>Одиночный клик выделяет, двойной — загружает и размещает. Двойной
    /// распознаётся по времени между кликами по той же карточке.</summary>
    private void Card_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement element || element.DataContext is not FamilyCard card) return;
        // Clicks on a card in rename mode belong to the text box.
        if (card.Renaming) return;

        SetCurrent(card);
        SetCursor(card);

        // A disabled card can still be selected and get the cursor, but a double-click does not
        // load it.
        if (!IsDoubleClick(card) || card.Disabled) return;

        LoadOne(card, place: true);
    }

    private bool IsDoubleClick(FamilyCard card)
    {
        var now = DateTime.UtcNow;
        // Проверяем карточку, а не только интервал: быстрый клик по другому семейству не
        // должен грузить то, куда курсор уже перешёл.
        var sameCard = ReferenceEquals(_lastClicked, card);
        var quick = (now - _lastClickAt).TotalMilliseconds <= DoubleClickMs;

        _lastClicked = card;
        _lastClickAt = now;
        if (!sameCard || !quick) return false;

        // Example: a third click at 450 ms finds _lastClicked null, so it starts a new pair
        // instead of loading again.
        _lastClicked = null; // тройной клик — не вторая загрузка
        return true;
    }

    private static int DoubleClickMs
    {
        get
        {
            // Reads the Windows double-click time in milliseconds.
            try { return System.Windows.Forms.SystemInformation.DoubleClickTime; }
            catch (Exception) { return 500; } // значение по умолчанию, если System.Windows.Forms не загрузилась
        }
    }

    /// <summary>Активная карточка одна на панель, как строка в Revit.</summary>
    private void SetCurrent(FamilyCard card)
    {
        // Clearing the flag on the previous card keeps one highlighted current card.
        if (_current != null) _current.IsCurrent = false;
        _current = card;
        if (card != null) card.IsCurrent = true;
    }

    private void Check_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement element || element.DataContext is not FamilyCard card) return;
        e.Handled = true; // иначе событие уходило бы в карточку и выделяло её вторым ходом
        if (card.Disabled) return;
        Toggle(card);
    }

    private void Toggle(FamilyCard card)
    {
        card.Selected = !card.Selected;

        // Снятое с пакета семейство снова берёт все типоразмеры.
        if (!card.Selected)
            foreach (var chip in card.Types) chip.On = true;

        card.Refresh();
        SetCurrent(card);
        UpdateFolderCounters();
        UpdateFooter();
    }

    /// <summary>Сколько выделенных семейств в каждой папке — увидеть пакет, не раскрывая дерево.</summary>
    private void UpdateFolderCounters()
    {
        // Uses TryGetValue, so unlike AddFolder it creates no cards; files without a card count as
        // unselected.
        foreach (var folder in _nodes.OfType<FolderNode>())
            folder.SelectedCount = _index.Files.Where(f =>
                    f.Folder.Equals(folder.Path, StringComparison.OrdinalIgnoreCase)
                    || f.Folder.StartsWith(folder.Path + "/", StringComparison.OrdinalIgnoreCase))
                .Count(f => _cards.TryGetValue(f.Path, out var card) && card.Selected);
    }

    private void Fav_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement element || element.DataContext is not FamilyCard card) return;
        e.Handled = true; // иначе клик уходит выше к карточке и отмечает её тоже
        // The star is keyed by family name in the config, matching the lookup in CardFor.
        card.Favorite = !card.Favorite;
        if (card.Favorite)
            _config.Favorites.Add(card.Name);
        else
            _config.Favorites.Remove(card.Name);
        _config.Save();
    }

    /// <summary>В плитках список типоразмеров не помещается, поэтому он открывается
    /// всплывающей панелью над картинкой. В списке режим внутренний — строки под
    /// карточкой, без заезда поверх соседних.</summary>
    private void Types_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement element || element.DataContext is not FamilyCard card) return;
        e.Handled = true; // иначе клик уходил бы к карточке
        SetCurrent(card);

        // In list mode the button only toggles the inline type rows under the card.
        if (!_config.Tiles)
        {
            card.Expanded = !card.Expanded;
            return;
        }

        // Та же кнопка переоткрывает закрытое всплывающее меню, если не разделить.
        if (ReferenceEquals(_typesOwner, card) && TypesPopup.IsOpen)
        {
            TypesPopup.IsOpen = false;
            return;
        }

        _typesOwner = card;
        card.Expanded = true; // подсветка кнопки, пока панель открыта
        // The filter is reset each time the popup opens for a card.
        TypeSearch.Text = string.Empty;
        FillTypeList();
        TypesPopup.PlacementTarget = sender as UIElement;
        TypesPopup.IsOpen = true;
    }

    private void TypesPopup_Closed(object sender, EventArgs e)
    {
        // Clears the button highlight set when the popup opened.
        if (_typesOwner != null) _typesOwner.Expanded = false;
        _typesOwner = null;
    }

    private void CloseTypes_Click(object sender, RoutedEventArgs e) => TypesPopup.IsOpen = false;

    private void TypeSearch_Changed(object sender, TextChangedEventArgs e)
    {
        // The hint is visible only while the filter box is empty.
        TypeSearchHint.Visibility = TypeSearch.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        FillTypeList();
    }

    /// <summary>Строки всплывающей панели типоразмеров для текущего владельца с учётом фильтра.</summary>
    private void FillTypeList()
    {
        _typeView.Clear();
        if (_typesOwner == null) return;

        var needle = (TypeSearch.Text ?? string.Empty).Trim();
        // Filtering is case-insensitive with current-culture rules; the chips added are the
        // owner's own objects.
        foreach (var type in _typesOwner.Types)
            if (needle.Length == 0 || type.Name.IndexOf(needle, StringComparison.CurrentCultureIgnoreCase) >= 0)
                _typeView.Add(type);

        TypeEmpty.Visibility = _typeView.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        TypeAll.Content = _typesOwner.AllLabel;
        TypeWill.Text = _typesOwner.WillLabel;
    }

    /// <summary>И со списка, и со счётчика плиток: обе кнопки сверху строки.</summary>
    private void AllTypes_Click(object sender, RoutedEventArgs e)
    {
        // The sender may be a card (list button) or an AllTypesChip (popup row); failing both, the
        // popup's owner is used.
        var owner = sender is FrameworkElement element
            ? element.DataContext as FamilyCard ?? (element.DataContext as AllTypesChip)?.Owner
            : null;
        owner ??= _typesOwner;
        if (owner == null) return;

        e.Handled = true;
        // Example: with 3 of 5 types checked all 5 are switched on; with 5 of 5 checked all are
        // switched off.
        var allow = owner.CheckedTypes.Count != owner.Types.Count;
        foreach (var type in owner.Types) type.On = allow;
        owner.Refresh();

        // Отметили типоразмеры — семейство уходит в пакет.
        if (allow && !owner.Selected && !owner.Disabled)
            owner.Selected = true;

        // The popup list is refilled only when it shows this card's types.
        if (ReferenceEquals(owner, _typesOwner)) FillTypeList();
        UpdateFolderCounters();
        UpdateFooter();
    }

    private void Type_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement element || element.DataContext is not TypeChip type) return;
        e.Handled = true;

        type.On = !type.On;
        var owner = type.Owner;
        owner.Refresh();

        // Есть отмеченный типоразмер — семейство в пакете; не осталось ни одного — снято.
        var anyChecked = owner.Types.Any(t => t.On);
        // Keeps batch membership in step with the chips: the first checked type adds the card,
        // unchecking the last removes it.
        if (anyChecked && !owner.Selected && !owner.Disabled)
            owner.Selected = true;
        else if (!anyChecked && owner.Selected)
            owner.Selected = false;

        if (ReferenceEquals(owner, _typesOwner)) FillTypeList();
        UpdateFolderCounters();
        UpdateFooter();
    }

    /// <summary>Заглушка превью покачивается, пока картинки нет. Анимируется не ширина,
    /// а ScaleX трансформа.</summary>
    private void Shape_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement shape) return;
        if (shape.RenderTransform is not System.Windows.Media.ScaleTransform scale) return;

        // Анимация — только если она включена в Windows.
        if (!SystemParameters.ClientAreaAnimation) return;

        // Трансформ из стиля заморожен — анимируем копию.
        if (scale.IsFrozen)
        {
            // A frozen transform shared from a style cannot be animated, so this shape gets its
            // own copy.
            scale = scale.Clone();
            shape.RenderTransform = scale;
        }

        // ScaleX runs from 1 to -1 over 7 s and back, mirroring the placeholder horizontally; the
        // cubic easing slows it at both ends.
        var animation = new System.Windows.Media.Animation.DoubleAnimation
        {
            From = 1, To = -1,
            Duration = TimeSpan.FromSeconds(7),
            AutoReverse = true,
            RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever,
            EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut }
        };
        try { scale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, animation); }
        catch (Exception ex) { BrasanixLog.Write("library: заглушка превью не крутится — " + ex.Message); }
    }

    private void Card_Context(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement element || element.DataContext is not FamilyCard card) return;
        e.Handled = true;
        SetCurrent(card);
        SetCursor(card);

        var menu = NewMenu();
        // Families already in the project get model commands; library files get load and file
        // commands.
        if (card.Entry.FromDocument)
        {
            var placed = card.Entry.Placed;
            // Selection is offered only when the family has placed instances.
            menu.Items.Add(Item(placed > 0 ? "Выбрать в модели (" + placed + ")" : "Выбрать в модели", "crosshair",
                () => SelectInModel(card), enabled: placed > 0,
                tip: placed > 0 ? "Выделить все экземпляры этого семейства в модели" : "Семейство загружено, но в модели не размещено"));

            var editable = card.Entry.Editable;
            menu.Items.Add(Item("Открыть в редакторе семейств", "file-pen",
                () => EditFamily(card), enabled: editable,
                tip: editable ? null : "Системное семейство или создано на месте — файла за ним нет"));
            menu.Items.Add(Sep());
            menu.Items.Add(Item("Новый тип", "plus",
                () => NewType(card), enabled: editable,
                tip: editable ? null : "Системное семейство или создано на месте — файла за ним нет"));
            menu.Items.Add(Item("Переименовать", "pencil",
                () => RenameFamily(card), enabled: editable,
                tip: editable ? null : "Системное семейство или создано на месте — файла за ним нет"));
            menu.Items.Add(Sep());
            menu.Items.Add(Item("Удалить", "trash-2", () => Unload(card), danger: true, enabled: editable,
                tip: editable ? null : "Системное семейство или создано на месте — файла за ним нет"));
        }
        else
        {
            var canLoad = _project.HasDocument && !card.Disabled;
            // The first blocking reason that applies is shown: no open project, otherwise a file
            // saved in a newer Revit.
            var blocked = !_project.HasDocument
                ? "Откройте проект — тогда семейство будет куда загрузить"
                : "Файл сохранён в более новой версии Revit";

            menu.Items.Add(Item("Загрузить в проект", "download", () => LoadOne(card, false), enabled: canLoad, tip: canLoad ? null : blocked));
            menu.Items.Add(Item("Загрузить и разместить", "crosshair", () => LoadOne(card, true), enabled: canLoad, tip: canLoad ? null : blocked));
            menu.Items.Add(Sep());
            menu.Items.Add(Item("Открыть в редакторе семейств", "file-pen", () => OpenFile(card)));
            menu.Items.Add(Item("Показать в проводнике", "external-link", () => ShowInExplorer(card)));
            menu.Items.Add(Item("Копировать путь", "copy", () => CopyPath(card)));
        }

        menu.PlacementTarget = sender as UIElement;
        menu.IsOpen = true;
    }

    /// <summary>Меню типоразмера семейства документа: выделить его экземпляры в модели.</summary>
    private void Type_Context(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement element || element.DataContext is not TypeChip chip) return;
        if (chip.Owner is not { } card) return;

        e.Handled = true;
        // The event is marked handled before this check, so the card's own menu does not open for
        // a type row.
        if (!card.Entry.FromDocument) return; // у обычного семейства типоразмеры ещё не размещены — выделять нечего

        // Per-type placement count; zero disables the command.
        var placed = chip.Placed;
        var menu = NewMenu();
        menu.Items.Add(Item(placed > 0 ? "Выбрать в модели (" + placed + ")" : "Выбрать в модели", "crosshair",
            () => SelectType(card, chip.Name), enabled: placed > 0,
            tip: placed > 0 ? "Выделить экземпляры типоразмера «" + chip.Name + "»" : "Этот типоразмер в модели не размещён"));
        menu.PlacementTarget = sender as UIElement;
        menu.IsOpen = true;
    }

    private ContextMenu NewMenu() => new ContextMenu { Style = (Style)FindResource("Ctx") };

    private Separator Sep() => new Separator { Style = (Style)FindResource("CtxSep") };

    private MenuItem Item(string header, string icon, Action action, bool danger = false, bool enabled = true, string tip = null)
    {
        var item = new MenuItem
        {
            Header = header,
            IsEnabled = enabled,
            Style = (Style)FindResource(danger ? "CtxItemDanger" : "CtxItem")
        };
        item.Icon = new System.Windows.Shapes.Path { Data = BrasanixIcons.Of(icon), Style = (Style)FindResource("Ico"), Stroke = BrasanixTheme.Brush(Resources, danger ? "SevError" : "Text3") };
        if (!string.IsNullOrEmpty(tip))
        {
            item.ToolTip = tip;
            // Lets the tooltip explain why a disabled item cannot be used.
            ToolTipService.SetShowOnDisabled(item, true);
        }
        // The action runs when the item is clicked; the lambda captures it per item.
        item.Click += (_, _) => action();
        return item;
    }

    private void CopyPath(FamilyCard card)
    {
        try
        {
            // Clipboard access can throw when another process holds the clipboard; that case ends
            // in a warning banner.
            System.Windows.Clipboard.SetText(card.Entry.Path);
            ShowBanner("Путь скопирован", card.Entry.Path, false);
        }
        catch (Exception ex)
        {
            BrasanixLog.Write("library: путь не скопировался: " + ex.Message);
            ShowBanner("Путь не скопировался", ex.Message, true);
        }
    }

    // ---- Клавиатура и команды панели ------------------------------------------

    /// <summary>Клавиши работают из любого места панели, кроме поля имени в редакторе
    /// переименования — там они нужны самому полю. Ctrl+F переводит в поиск,
    /// Escape закрывает всплывающее или очищает поиск.</summary>
    private void Panel_Key(object sender, KeyEventArgs e)
    {
        var ctrl = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
        var shift = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
        var focusedOnSearch = SearchBox.IsKeyboardFocusWithin;
        var renaming = _renamingCard != null;

        // While a card is being renamed the panel handles no keys at all, leaving them to the name
        // field.
        if (renaming) return;

        if (ctrl && e.Key == Key.F)
        {
            SearchBox.Focus();
            SearchBox.SelectAll();
            e.Handled = true;
            return;
        }

        switch (e.Key)
        {
            case Key.Down:
                // Up and Down move the tree cursor even while the search box has focus.
                Move(1);
                e.Handled = true;
                break;

            case Key.Up:
                Move(-1);
                e.Handled = true;
                break;

            case Key.Right:
                // With focus in the search box, Left and Right stay with the text.
                if (focusedOnSearch) return;
                if (_cursorItem is FolderNode down && !down.Open) ToggleFolder(down);
                e.Handled = true;
                break;

            case Key.Left:
                if (focusedOnSearch) return;
                if (_cursorItem is FolderNode up && up.Open) ToggleFolder(up);
                e.Handled = true;
                break;

            case Key.Space:
                if (focusedOnSearch) return;
                // Space toggles the batch for a card and open state for a folder.
                if (_cursorItem is FamilyCard forToggle && !forToggle.Disabled) Toggle(forToggle);
                else if (_cursorItem is FolderNode folder) ToggleFolder(folder);
                e.Handled = true;
                break;

            case Key.F2:
                if (focusedOnSearch) return;
                // F2 renames only families that are already in the project.
                if (_cursorItem is FamilyCard renamed && renamed.Entry.FromDocument) RenameFamily(renamed);
                e.Handled = true;
                break;

            case Key.Escape:
                // Escape first closes any open popup; only when none is open does it clear the
                // search.
                if (SourceMenu.IsOpen || LoadMenu.IsOpen || TypesPopup.IsOpen)
                {
                    SourceMenu.IsOpen = LoadMenu.IsOpen = TypesPopup.IsOpen = false;
                }
                else if (_query.Length > 0)
                {
                    SearchBox.Text = string.Empty;
                }
                e.Handled = true;
                break;

            case Key.Enter:
                // Enter works even from the search box; Shift adds placement.
                Go(shift);
                e.Handled = true;
                break;
        }
    }

    /// <summary>Enter = загрузить, Shift+Enter = загрузить и разместить.</summary>
    private void Go(bool place)
    {
        // The checked batch takes precedence over the cursor item.
        if (SelectedCards().Count == 0)
        {
            // Без отмеченных — работаем с тем, что под курсором.
            if (_cursorItem is FamilyCard card && !card.Disabled) LoadOne(card, place);
            else if (_cursorItem is FolderNode folder) ToggleFolder(folder);
            return;
        }

        StartLoad(place);
    }

    private void Move(int step)
    {
        if (_flat.Count == 0) return;
        // Example: with no cursor, Down gives index 0; Up also gives 0 because the result is
        // clamped; at the last row Down stays there.
        var current = _cursorItem == null ? -1 : _flat.IndexOf(_cursorItem);
        var next = Math.Max(0, Math.Min(_flat.Count - 1, current + step));
        SetCursor(_flat[next]);
    }

    private void SetCursor(object item)
    {
        // The old item loses its cursor flag before the new one is set.
        if (_cursorItem is FolderNode prevFolder) prevFolder.AtCursor = false;
        if (_cursorItem is FamilyCard prevCard) prevCard.AtCursor = false;

        _cursorItem = item;

        if (item is FolderNode folder) folder.AtCursor = true;
        if (item is FamilyCard card) card.AtCursor = true;
    }

    /// <summary>После перестройки курсор пересоздан, но остался на папке — находим её по пути.</summary>
    private void RestoreCursor(string folderPath)
    {
        // Needed because rebuilt folder rows are new objects; the match uses the path, ignoring
        // case.
        var folder = _nodes.OfType<FolderNode>().FirstOrDefault(f => string.Equals(f.Path, folderPath, StringComparison.OrdinalIgnoreCase));
        if (folder != null) SetCursor(folder);
    }

    // ---- Подвал и загрузка ------------------------------------------------------

    private void Load_Click(object sender, RoutedEventArgs e)
    {
        BrasanixUsage.Hit("library.load");
        StartLoad(place: false);
    }

    private void LoadMenu_Click(object sender, RoutedEventArgs e)
    {
        LoadMenu.IsOpen = !LoadMenu.IsOpen;
    }

    private void LoadPlace_Click(object sender, MouseButtonEventArgs e)
    {
        BrasanixUsage.Hit("library.load");
        LoadMenu.IsOpen = false;
        StartLoad(place: true);
    }

    /// <summary>
    /// Clears the whole batch, including cards not on screen.
    /// </summary>
    private void ClearChecks_Click(object sender, MouseButtonEventArgs e)
    {
        LoadMenu.IsOpen = false;
        foreach (var card in SelectedCards()) card.Selected = false;
        UpdateFolderCounters();
        UpdateFooter();
    }

    private void CloseBanner_Click(object sender, RoutedEventArgs e)
    {
        ResultBanner.Visibility = Visibility.Collapsed;
    }

    private void Undo_Click(object sender, RoutedEventArgs e)
    {
        if (_queue == null) return;
        // The undo request carries the name saved by Unload; its result reaches ShowSummary like
        // any other request.
        ResultBanner.Visibility = Visibility.Collapsed;
        _lastAction = FamilyAction.Undo;
        _lastPlace = false;
        _batch = false;
        _queue.Enqueue(new[] { new LoadRequest { Action = FamilyAction.Undo, Name = _lastDeleted } });
        UpdateBusy();
    }

    /// <summary>Остановить очередь загрузки и чтение метаданных.</summary>
    private void CancelBusy_Click(object sender, RoutedEventArgs e)
    {
        _queue?.Cancel();
        // Stops the load queue and metadata reading together.
        _index.StopMeta();
    }

    // ---- Загрузка ----

    /// <summary>По двойному щелчку и по командам из контекстного меню.</summary>
    private void LoadOne(FamilyCard card, bool place)
    {
        if (card == null || card.Disabled) return;
        if (!_project.HasDocument)
        {
            Say("Нет открытого проекта", "Откройте проект — библиотека загрузит семейства в него.");
            return;
        }

        // A single-card load leaves the user's checked batch alone.
        _batch = false;
        Send(new List<FamilyCard> { card }, place);
    }

    private void StartLoad(bool place, bool batch = true)
    {
        var selected = SelectedCards();
        if (selected.Count == 0) return;
        if (!_project.HasDocument)
        {
            Say("Нет открытого проекта", "Откройте проект — библиотека загрузит семейства в него.");
            return;
        }

        // Batch loads set _batch so ShowSummary clears the checks afterwards.
        _batch = batch;
        Send(selected, place);
    }

    private void Send(List<FamilyCard> cards, bool place)
    {
        if (_queue == null || cards.Count == 0) return;
        ResultBanner.Visibility = Visibility.Collapsed;
        _lastAction = FamilyAction.Load;
        _lastPlace = place;

        // Семейства документа перезагружаются из файлов, найденных в источниках.
        if (cards.All(c => c.Entry.FromDocument))
        {
            StartReload(cards);
            return;
        }

        var requests = cards.Select(card => new LoadRequest
        {
            Path = card.Entry.Path,
            Name = card.Name,
            PlaceAfterLoad = place && cards.Count == 1,
            Overwrite = _config.Overwrite,
            // Пустое — значит все типоразмеры; галочки нужны, только когда набирают не всё.
            TypeNames = _config.OnlyCheckedTypes && card.PartialTypes ? card.CheckedTypes : new List<string>()
        }).ToList();

        _queue.Enqueue(requests);
        UpdateBusy();
    }

    /// <summary>Перезагрузка отмеченного только после поиска файла в открытых источниках.</summary>
    private void StartReload(List<FamilyCard> selected)
    {
        var requests = new List<LoadRequest>();
        var missed = new List<string>();
        foreach (var card in selected)
        {
            // Cards whose file is not found are collected for the log and the dialog.
            var path = FindInSources(card.Name);
            if (path == null) { missed.Add(card.Name); continue; }
            requests.Add(new LoadRequest { Path = path, Name = card.Name, Overwrite = _config.Overwrite });
        }

        if (requests.Count == 0)
        {
            // Nothing is enqueued when no file was found; the dialog lists up to ten names.
            Say("Файлов не нашлось", "Ни в одном источнике нет файлов с такими именами:\n\n" + string.Join("\n", missed.Take(10)));
            return;
        }

        if (missed.Count > 0)
            BrasanixLog.Write("library: не нашлось файлов для " + string.Join(", ", missed));

        _queue.Enqueue(requests);
        UpdateBusy();
    }

    /// <summary>Первый файл с таким именем среди доступных источников.
    /// Ошибка ввода-вывода одного источника не обрывает поиск в остальных.</summary>
    private string FindInSources(string familyName)
    {
        // Searches the configured sources that report themselves available, in config order, and
        // returns the first file named "<family>.rfa".
        foreach (var source in _config.Sources.Where(s => s.Available))
        {
            try
            {
                var found = new DirectoryInfo(source.Path)
                    .EnumerateFiles(familyName + ".rfa", source.Recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
                    .FirstOrDefault();
                if (found != null) return found.FullName;
            }
            catch (Exception ex)
            {
                BrasanixLog.Write("library: поиск " + familyName + " в " + source.Path + " прерван: " + ex.Message);
                continue; // I/O ошибки источника не обрывают поиск семейства
            }
        }
        return null;
    }

    // ---- Действия с загруженными ------------------------------------------------

    /// <summary>Новый типоразмер — копия существующего; имя предлагается от последнего в списке.</summary>
    private void NewType(FamilyCard card)
    {
        if (!Editable(card)) return;

        // Example: with types "600x900" and "900x2100" the suggestion is "900x2100 копия"; with no
        // types, the family name followed by " 1".
        var suggestion = card.Entry.Types.Count > 0 ? card.Entry.Types[^1] + " копия" : card.Name + " 1";
        var typeName = Ask.Text(Window.GetWindow(this), Resources, "Новый тип", "Имя нового типоразмера в семействе «" + card.Name + "». Значения параметров скопируются с существующего — дальше правьте как обычно.", suggestion);
        // An empty or cancelled answer sends nothing.
        if (string.IsNullOrEmpty(typeName)) return;

        SendOne(card, FamilyAction.NewType, typeName);
    }

    private void RenameFamily(FamilyCard card)
    {
        if (!Editable(card)) return;
        StartRename(card);
    }

    /// <summary>Имя — прямо поле заголовка карточки, а не всплывающий диалог.</summary>
    private void StartRename(FamilyCard card)
    {
        // Ends any other rename first, so one card at a time is in rename mode.
        EndRename();
        _renamingCard = card;
        // The edit field starts from the current name.
        card.NewName = card.Name;
        card.Renaming = true;
    }

    private void EndRename()
    {
        if (_renamingCard == null) return;
        _renamingCard.Renaming = false;
        _renamingCard = null;
    }

    /// <summary>Фокус в поле имени, как только оно показано.</summary>
    private void Rename_Shown(object sender, DependencyPropertyChangedEventArgs e)
    {
        if ((bool)e.NewValue && sender is TextBox box)
            // После раскладки карточки — иначе фокус уходил бы с ещё не размещённого поля.
            OnUi(() =>
            {
                box.Focus();
                box.SelectAll();
            });
    }

    private void Rename_Key(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: FamilyCard card }) return;

        // Return commits and Escape drops; marking them handled keeps them from reaching other
        // handlers.
        if (e.Key == Key.Return)
        {
            e.Handled = true;
            CommitRename(card);
        }
        else if (e.Key == Key.Escape)
        {
            e.Handled = true;
            EndRename();
        }
    }

    /// <summary>Щелчок в другое место сохраняет, как сохранил бы Enter, — иначе ввод
    /// просто пропадал бы.</summary>
    private void Rename_Done(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: FamilyCard card }) return;
        // After Escape or a commit Renaming is already false, so losing focus then sends nothing.
        if (!card.Renaming) return;
        CommitRename(card);
    }

    private void CommitRename(FamilyCard card)
    {
        // EndRename runs before the request is sent, so the card leaves edit mode even when
        // nothing is sent.
        var name = (card.NewName ?? string.Empty).Trim();
        EndRename();
        // A blank name or an identical one is ignored; the comparison is case-sensitive, so "Door"
        // to "door" is sent.
        if (name.Length == 0 || name == card.Name) return;
        SendOne(card, FamilyAction.Rename, name);
    }

    /// <summary>Открыть загруженную в проект копию семейства в редакторе семейств.</summary>
    private void EditFamily(FamilyCard card)
    {
        if (!Editable(card)) return;
        SendOne(card, FamilyAction.Edit);
    }

    private void OpenFile(FamilyCard card)
    {
        // Opening a file from disk makes sense only for library files; document families use
        // EditFamily.
        if (card == null || card.Entry.FromDocument) return;
        SendOne(card, FamilyAction.OpenFile);
    }

    /// <summary>Выделить в модели все экземпляры семейства.</summary>
    private void SelectInModel(FamilyCard card)
    {
        if (card == null || !card.Entry.FromDocument) return;
        // Clearing the type name makes the banner text omit the type sentence.
        _lastType = string.Empty;
        SendOne(card, FamilyAction.Select);
    }

    /// <summary>Выделить в модели экземпляры одного типоразмера.</summary>
    private void SelectType(FamilyCard card, string typeName)
    {
        if (card == null || !card.Entry.FromDocument || string.IsNullOrEmpty(typeName)) return;
        _lastType = typeName;
        SendOne(card, FamilyAction.Select, typeNames: new List<string> { typeName });
    }

    /// <summary>Системные семейства и созданные на месте не правятся — файла за ними нет.</summary>
    private bool Editable(FamilyCard card)
    {
        // On refusal the user gets a dialog and the caller stops.
        if (card.Entry.Editable) return true;
        Say("Это семейство не правится", "«" + card.Name + "» системное или создано на месте — файла за ним нет.");
        return false;
    }

    private void SendOne(FamilyCard card, FamilyAction action, string newName = null, List<string> typeNames = null)
    {
        if (_queue == null) return;
        // The previous banner is hidden so the next result is not confused with it.
        ResultBanner.Visibility = Visibility.Collapsed;
        _lastAction = action;
        _lastPlace = false;
        // Single actions never clear the checked batch.
        _batch = false;

        _queue.Enqueue(new[]
        {
            new LoadRequest
            {
                Action = action,
                Name = card.Name,
                NewName = newName,
                Path = card.Entry.Path,
                DocumentId = card.Entry.DocumentId,
                TypeNames = typeNames ?? new List<string>()
            }
        });
        UpdateBusy();
    }

    private void Unload(FamilyCard card)
    {
        if (_queue == null || !card.Entry.FromDocument) return;
        if (!card.Entry.Editable)
        {
            Say("Это семейство выгрузить нельзя", "Оно системное или создано на месте — файла за ним нет.");
            return;
        }

        // The default button is No, so pressing Enter does not delete.
        var dialog = new TaskDialog("Brasanix · Библиотека семейств")
        {
            MainInstruction = "Удалить из проекта: " + card.Name,
            MainContent = "Вместе с семейством из модели удалятся все его экземпляры.\n\nОтменяется одним Ctrl+Z.",
            CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No,
            DefaultButton = TaskDialogResult.No
        };
        if (dialog.Show() != TaskDialogResult.Yes) return;

        ResultBanner.Visibility = Visibility.Collapsed;
        _lastAction = FamilyAction.Delete;
        // Remembered for the undo button and the undo banner text.
        _lastDeleted = card.Name;
        _lastPlace = false;
        _batch = false;

        _queue.Enqueue(new[]
        {
            new LoadRequest { Name = card.Name, Unload = true, DocumentId = card.Entry.DocumentId }
        });
        UpdateBusy();
    }

    // ---- Файловые действия ------------------------------------------------------

    private void ShowInExplorer(FamilyCard card)
    {
        try
        {
            // "/select," opens the containing folder in Explorer with the file highlighted.
            System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + card.Entry.Path + "\"");
            ShowBanner("Папка открыта в проводнике", card.Entry.Path, warn: false);
        }
        catch (Exception ex)
        {
            BrasanixLog.Write("library: проводник не открылся: " + ex.Message);
            ShowBanner("Проводник не открылся", ex.Message, warn: true);
        }
    }

    private void ExportCsv()
    {
        try
        {
            var directory = BrasanixPaths.Ensure(BrasanixPaths.Reports);
            // The file name comes from the current source name, so exporting the same source again
            // writes to the same file.
            var fileName = "library-" + BrasanixPaths.SafeFileName(CurrentSource?.Name ?? "list") + ".csv";
            var target = Path.Combine(directory, fileName);

            // В документе «В проекте» — загруженное и нигде не размещённое тоже в списке.
            var entries = InDocument ? _project.Loaded.Select(DocumentEntry).ToList() : _index.Files;
            var builder = new System.Text.StringBuilder();
            // Columns are separated by semicolons.
            builder.AppendLine("Имя;Папка;Категория;Типов;Размер, МБ;Версия;В проекте");
            foreach (var entry in entries)
            {
                var state = _project.StateOf(entry, out _);
                builder.AppendLine(string.Join(";", entry.Name, entry.Folder, entry.Category,
                    entry.TypeCount.ToString(CultureInfo.CurrentCulture), entry.SizeMb.ToString("0.0", CultureInfo.CurrentCulture),
                    entry.Version, state == ProjectState.Loaded ? "да" : state == ProjectState.Absent ? string.Empty : "отличается"));
            }

            // The UTF8Encoding(true) writes a byte-order mark at the start of the file.
            File.WriteAllText(target, builder.ToString(), new System.Text.UTF8Encoding(true));
            Say("Список выгружен", target);
        }
        catch (Exception ex)
        {
            BrasanixLog.Write("library: экспорт не удался: " + ex.Message);
            Say("Не удалось выгрузить список", ex.Message);
        }
    }

    // ---- Настройки -----------------------------------------------------------

    private void Refresh_Click(object sender, RoutedEventArgs e)
    {
        // Shift+↺ = собрать индекс заново: для редкого момента, когда файлы поменяли
        // без правки папки (замена по тому же имени) и кэш сам про это не узнает.
        var rebuild = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
        // Invalidate drops the cached index before the source is reopened.
        if (rebuild) _index.Invalidate();
        BrasanixLog.Write("library: обновление источника" + (rebuild ? " с пересбором индекса" : string.Empty));
        // forceMeta makes metadata reading start at once, regardless of the schedule setting.
        OpenActiveSource(forceMeta: true);
    }
    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        OpenSettings(0);
    }

    private void ConfigureSources_Click(object sender, MouseButtonEventArgs e)
    {
        SourceMenu.IsOpen = false;
        OpenSettings(0);
    }

    private void OpenSettings(int section)
    {
        try
        {
            // The window edits a clone, so Cancel leaves the live config untouched; it also gets
            // the index so it can reset it.
            var window = new LibrarySettingsWindow(_config.Clone(), _index, section);
            BrasanixTheme.Register(window.Resources);
            RevitWindow.SetOwner(window, _app);
            if (window.ShowDialog() != true)
            {
                // Индекс уже сброшен в окне: собрать его заново и после «Отмены».
                if (window.RebuildRequested) OpenActiveSource(forceMeta: true);
                return;
            }

            // The window's result replaces the config and is saved before the source is reopened.
            _config = window.Result;
            _config.Save();
            ApplyView();
            // Metadata is forced only when the window asked for a rebuild; otherwise the schedule
            // decides.
            OpenActiveSource(forceMeta: window.RebuildRequested);
            RefreshProject(); // признак «не подходит по версии» следует текущему файлу
        }
        catch (Exception ex)
        {
            BrasanixLog.Write("library: настройки не открылись: " + ex);
            Say("Настройки не открылись", ex.Message);
        }
    }

    private static void Say(string title, string text)
    {
        // Shows a modal Revit task dialog with a title and text and nothing else.
        new TaskDialog("Brasanix · Библиотека семейств") { MainInstruction = title, MainContent = text }.Show();
    }
}
