using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Brasanix.Core;
using Brasanix.Module.Flex.Engine;
using Brasanix.Module.Flex.Ui;

namespace Brasanix.Module.Flex
{
    /// <summary>
    /// Флекс в Revit: панель, её очередь к документу и события, по которым панель живёт.
    /// </summary>
    public sealed class FlexModule : IBrasanixModule
    {
        public static readonly DockablePaneId PaneId = new DockablePaneId(new Guid("b85b413e-f808-4ca5-9aa1-271a50ac3916"));

        private FlexControl _control;
        private FlexQueue _queue;
        private UIApplication _app;

        public string Id => "flex";

        public void OnStartup(UIControlledApplication application)
        {
            // The pane's content is a WPF control, built here once for the whole session.
            _control = new FlexControl();
            _queue = new FlexQueue();
            application.RegisterDockablePane(PaneId, "Brasanix · Флекс", new FlexPaneProvider(_control));
            _queue.Attach();
            _control.UseQueue(_queue);

            application.Idling += OnIdling;
            application.ViewActivated += OnViewActivated;
            application.ControlledApplication.DocumentOpened += OnDocumentOpened;
            application.ControlledApplication.DocumentChanged += OnDocumentChanged;
            application.ControlledApplication.DocumentClosing += OnDocumentClosing;
        }

        public void OnShutdown(UIControlledApplication application)
        {
            application.Idling -= OnIdling;
            application.ViewActivated -= OnViewActivated;
            application.ControlledApplication.DocumentOpened -= OnDocumentOpened;
            application.ControlledApplication.DocumentChanged -= OnDocumentChanged;
            application.ControlledApplication.DocumentClosing -= OnDocumentClosing;
            _control?.Shutdown();
            _queue?.Dispose();
        }

        /// <summary>The first idle hands the pane its UIApplication; every idle is its tick.</summary>
        private void OnIdling(object sender, IdlingEventArgs e)
        {
            UIApplication app = sender as UIApplication;
            if (app == null)
            {
                return;
            }

            if (_app == null)
            {
                _app = app;
                _control.Attach(app);
                _control.Sync();
            }

            _control.Tick(app);
        }

        private void OnViewActivated(object sender, ViewActivatedEventArgs e) => _control.Sync();

        private void OnDocumentOpened(object sender, DocumentOpenedEventArgs e) => _control.Sync();

        private void OnDocumentChanged(object sender, DocumentChangedEventArgs e) => _control.MarkDirty();

        /// <summary>The key is the one the pane builds for its trial: the path, or the title of an unsaved file.</summary>
        private void OnDocumentClosing(object sender, DocumentClosingEventArgs e)
        {
            Document doc = e.Document;
            if (doc == null)
            {
                return;
            }

            _control.DocumentClosing(!string.IsNullOrEmpty(doc.PathName) ? "path:" + doc.PathName : "title:" + doc.Title);
        }
    }
}
