/*
 * Hands a FlexControl to Revit as the content of a dockable pane. When Revit calls
 * SetupDockablePane, the pane is set to start hidden and to sit tabbed behind the Project Browser
 * once shown.
 */
using Autodesk.Revit.UI;

namespace Brasanix.Module.Flex.Ui {

    /// <summary>Встраиваемая панель Revit: скрыта по умолчанию, вкладкой за диспетчером проекта.</summary>
    public sealed class FlexPaneProvider : IDockablePaneProvider {
        public FlexPaneProvider(FlexControl control) {
            Control = control;
        }

        public FlexControl Control { get; }

        public void SetupDockablePane(DockablePaneProviderData data) {
            data.FrameworkElement = Control;
            data.VisibleByDefault = false;
            data.InitialState = new DockablePaneState {
                DockPosition = DockPosition.Tabbed,
                TabBehind = DockablePanes.BuiltInDockablePanes.ProjectBrowser
            };
        }
    }
}
