namespace Brasanix.Module.Library.Ui;

using Autodesk.Revit.UI;

/// <summary>
/// Hosts the Library control in a dockable pane, tabbed behind the
/// Project Browser on first show.
/// </summary>
public sealed class LibraryPaneProvider : IDockablePaneProvider
{
    /// <summary>
    /// The pane hosts this one control instance; every setup of the pane hands back the same
    /// element rather than building a new one.
    /// </summary>
    public LibraryPaneProvider(LibraryControl control) => Control = control;

    public LibraryControl Control { get; }

    public void SetupDockablePane(DockablePaneProviderData data)
    {
        data.FrameworkElement = Control;

        // Only the first show uses this state; after that the placement the user leaves is the one
        // restored.
        data.InitialState = new DockablePaneState
        {
            DockPosition = DockPosition.Tabbed,
            TabBehind = DockablePanes.BuiltInDockablePanes.ProjectBrowser,
        };
    }
}
