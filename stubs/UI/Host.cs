// Стенд-ин API хоста (Autodesk.Revit.*): не настоящий Revit, только то, что вызывает код.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI
{
    /// <summary>То, что хост даёт надстройке при запуске: лента, панели, события.</summary>
    public partial class UIControlledApplication
    {
        private readonly Dictionary<string, List<RibbonPanel>> _tabs = new Dictionary<string, List<RibbonPanel>>();

        public UIControlledApplication(ControlledApplication application) { ControlledApplication = application; }
        public UIControlledApplication() : this(new ControlledApplication()) { }

        public ControlledApplication ControlledApplication { get; }
        /// <summary>
        /// Defaults to IntPtr.Zero and nothing in this stub sets another value, whereas Revit gives
        /// the handle of its main window.
        /// </summary>
        public IntPtr MainWindowHandle { get; set; } = IntPtr.Zero;

        /// <summary>Стенд-ин: вкладки ленты по порядку создания.</summary>
        public IReadOnlyList<string> RibbonTabs => _tabs.Keys.ToList();

        /// <summary>Стенд-ин: зарегистрированные панели (id → заголовок).</summary>
        public Dictionary<DockablePaneId, string> Panes { get; } = new Dictionary<DockablePaneId, string>();

        public void CreateRibbonTab(string tabName)
        {
            if (_tabs.ContainsKey(tabName)) throw new ArgumentException("Вкладка уже есть: " + tabName);
            _tabs[tabName] = new List<RibbonPanel>();
        }

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            if (!_tabs.TryGetValue(tabName, out var panels)) throw new ArgumentException("Нет вкладки " + tabName);
            var panel = new RibbonPanel(panelName);
            panels.Add(panel);
            return panel;
        }

        public List<RibbonPanel> GetRibbonPanels(string tabName) =>
            _tabs.TryGetValue(tabName, out var panels) ? panels.ToList() : throw new ArgumentException("Нет вкладки " + tabName);

        public void RegisterDockablePane(DockablePaneId id, string title, IDockablePaneProvider provider)
        {
            if (DockablePane.PaneExists(id)) throw new ArgumentException("Панель уже зарегистрирована: " + title);
            var data = new DockablePaneProviderData();
            provider.SetupDockablePane(data);
            // Only VisibleByDefault is taken from the provider data here; FrameworkElement and
            // InitialState are dropped, while Revit builds and places the pane from them.
            DockablePane.Register(id, title, data.VisibleByDefault);
            Panes[id] = title;
        }

        /// <summary>
        /// Neither event is ever raised in this stub, unlike Revit, which fires Idling while it
        /// waits for input and ViewActivated when the active view changes.
        /// </summary>
        public event EventHandler<IdlingEventArgs> Idling;
        public event EventHandler<ViewActivatedEventArgs> ViewActivated;
    }

    public partial class RibbonItem
    {
        public string Name { get; internal set; }
        public string ItemText { get; set; }
        public string ToolTip { get; set; }
        public string LongDescription { get; set; }
    }

    public partial class PushButton : RibbonItem
    {
        public string AssemblyName { get; internal set; }
        public string ClassName { get; internal set; }
        public string AvailabilityClassName { get; internal set; }
    }

    public partial class PulldownButton : RibbonItem
    {
        private readonly List<PushButton> _items = new List<PushButton>();

        public PushButton AddPushButton(PushButtonData data)
        {
            var button = (PushButton)data.Build();
            _items.Add(button);
            return button;
        }

        public IList<PushButton> GetItems() => _items.ToList();
    }

    public abstract partial class RibbonItemData
    {
        protected RibbonItemData(string name, string text) { Name = name; Text = text; }
        public string Name { get; }
        public string Text { get; set; }
        public string ToolTip { get; set; }
        public string LongDescription { get; set; }
        internal abstract RibbonItem Build();
    }

    public partial class PushButtonData : RibbonItemData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name, text)
        {
            AssemblyName = assemblyName;
            ClassName = className;
        }

        public string AssemblyName { get; }
        public string ClassName { get; }
        public string AvailabilityClassName { get; set; }

        internal override RibbonItem Build() => new PushButton
        {
            Name = Name, ItemText = Text, ToolTip = ToolTip, LongDescription = LongDescription,
            AssemblyName = AssemblyName, ClassName = ClassName, AvailabilityClassName = AvailabilityClassName,
        };
    }

    public partial class PulldownButtonData : RibbonItemData
    {
        public PulldownButtonData(string name, string text) : base(name, text) { }

        internal override RibbonItem Build() => new PulldownButton
        {
            Name = Name, ItemText = Text, ToolTip = ToolTip, LongDescription = LongDescription,
        };
    }

    public partial class RibbonPanel
    {
        private readonly List<RibbonItem> _items = new List<RibbonItem>();

        internal RibbonPanel(string name) { Name = name; }

        public string Name { get; }

        public RibbonItem AddItem(RibbonItemData data)
        {
            if (_items.Any(i => i.Name == data.Name)) throw new ArgumentException("Кнопка уже есть: " + data.Name);
            var item = data.Build();
            _items.Add(item);
            return item;
        }

        public IList<RibbonItem> GetItems() => _items.ToList();
    }

    public partial class DockablePaneId : IEquatable<DockablePaneId>
    {
        public DockablePaneId(Guid guid) { Guid = guid; }
        public Guid Guid { get; }
        public bool Equals(DockablePaneId other) => other is not null && other.Guid == Guid;
        public override bool Equals(object obj) => Equals(obj as DockablePaneId);
        public override int GetHashCode() => Guid.GetHashCode();
    }

    public enum DockPosition { Top = 56, Left = 57, Right = 58, Bottom = 59, Floating = 60, Tabbed = 61 }

    public partial class DockablePaneState
    {
        public DockPosition DockPosition { get; set; } = DockPosition.Floating;
        public DockablePaneId TabBehind { get; set; }
    }

    public partial class DockablePaneProviderData
    {
        public System.Windows.FrameworkElement FrameworkElement { get; set; }
        public DockablePaneState InitialState { get; set; }
        public bool VisibleByDefault { get; set; } = true;
    }

    public interface IDockablePaneProvider
    {
        void SetupDockablePane(DockablePaneProviderData data);
    }

    /// <summary>Панель по id; видимость хранит хост (стенд-ин — статически).</summary>
    public partial class DockablePane
    {
        private static readonly Dictionary<DockablePaneId, (string Title, bool Shown)> Registry =
            new Dictionary<DockablePaneId, (string, bool)>();

        private readonly DockablePaneId _id;

        public DockablePane(DockablePaneId id)
        {
            if (!PaneExists(id)) throw new InvalidOperationException("Панель не зарегистрирована");
            _id = id;
        }

        internal static void Register(DockablePaneId id, string title, bool shown) { lock (Registry) Registry[id] = (title, shown); }

        public static bool PaneExists(DockablePaneId id) { lock (Registry) return Registry.ContainsKey(id); }

        public bool IsShown() { lock (Registry) return Registry[_id].Shown; }
        public void Show() { lock (Registry) Registry[_id] = (Registry[_id].Title, true); }
        public void Hide() { lock (Registry) Registry[_id] = (Registry[_id].Title, false); }
    }

    public static class DockablePanes
    {
        public static class BuiltInDockablePanes
        {
            public static DockablePaneId ProjectBrowser { get; } = new DockablePaneId(new Guid("B68AB1A5-6F65-4E4C-9F1E-3D0C7B4B3D6B"));
        }
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public enum ExternalEventRequest { Accepted, Pending, Denied, TimedOut }

    /// <summary>Стенд-ин: Raise ставит обработчик в очередь; Pump выполняет очередь, как хост в простое.</summary>
    public partial class ExternalEvent : IDisposable
    {
        private static readonly List<ExternalEvent> Queue = new List<ExternalEvent>();
        private readonly IExternalEventHandler _handler;
        private bool _disposed;

        private ExternalEvent(IExternalEventHandler handler) { _handler = handler; }

        public static ExternalEvent Create(IExternalEventHandler handler) =>
            new ExternalEvent(handler ?? throw new ArgumentNullException(nameof(handler)));


        /// <summary>
        /// A queued handler runs only when a caller invokes Pump, which Revit does not have; Revit
        /// runs raised handlers itself at its next idle moment.
        /// </summary>
        public ExternalEventRequest Raise()
        {
            if (_disposed) return ExternalEventRequest.Denied;
            lock (Queue)
            {
                if (Queue.Contains(this)) return ExternalEventRequest.Pending;
                Queue.Add(this);
            }
            return ExternalEventRequest.Accepted;
        }

        public void Dispose()
        {
            _disposed = true;
            lock (Queue) Queue.Remove(this);
        }

        /// <summary>Стенд-ин: выполняет поднятые события; возвращает, сколько выполнено.</summary>
        public static int Pump(UIApplication app)
        {
            int count = 0;
            while (true)
            {
                ExternalEvent next;
                lock (Queue)
                {
                    if (Queue.Count == 0) return count;
                    next = Queue[0];
                    Queue.RemoveAt(0);
                }
                next._handler.Execute(app);
                count++;
            }
        }
    }
}

namespace Autodesk.Revit.UI.Events
{
    public partial class IdlingEventArgs : EventArgs { }

    public partial class ViewActivatedEventArgs : EventArgs
    {
        public ViewActivatedEventArgs(Document document) { Document = document; }
        public Document Document { get; }
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    /// <summary>Приложение хоста до появления UIApplication: события документов.</summary>
    public partial class ControlledApplication
    {
        public Application Application { get; } = new Application();

        /// <summary>
        /// None of these document events is ever raised by the stub, whereas Revit fires them as
        /// documents open, close and change.
        /// </summary>
        public event EventHandler<DocumentOpenedEventArgs> DocumentOpened;
        public event EventHandler<DocumentClosingEventArgs> DocumentClosing;
        public event EventHandler<DocumentClosedEventArgs> DocumentClosed;
        public event EventHandler<DocumentChangedEventArgs> DocumentChanged;
    }
}

namespace Autodesk.Revit.DB.Events
{

    public abstract partial class DocumentEventArgs : EventArgs
    {
        protected DocumentEventArgs(Document document) { Document = document; }
        public Document Document { get; }
    }

    public partial class DocumentOpenedEventArgs : DocumentEventArgs { public DocumentOpenedEventArgs(Document d) : base(d) { } }
    public partial class DocumentClosingEventArgs : DocumentEventArgs { public DocumentClosingEventArgs(Document d) : base(d) { } }
    public partial class DocumentClosedEventArgs : EventArgs { }

    public partial class DocumentChangedEventArgs : EventArgs
    {
        private readonly Document _doc;
        /// <summary>
        /// The document is stored but not exposed, and Revit's readers such as GetDocument and the
        /// lists of added, modified and deleted ids do not exist in this stub.
        /// </summary>
        public DocumentChangedEventArgs(Document document) { _doc = document; }
    }
}
