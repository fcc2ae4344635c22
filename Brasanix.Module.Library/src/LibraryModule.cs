using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Brasanix.Core;
using Brasanix.Module.Library.Ui;

namespace Brasanix.Module.Library;

/// <summary>
/// Модуль библиотеки: регистрирует панель «Библиотека семейств», отдаёт ей UIApplication
/// с первым простоем Revit и сообщает о сменах документа.
/// </summary>
public sealed class LibraryModule : IBrasanixModule
{
    public static readonly DockablePaneId PaneId = new(new Guid("0ed03cd5-2e87-489a-9394-2caa21c3b433"));

    private LibraryControl _control;
    private UIControlledApplication _application;

    public string Id => "library";

    public void OnStartup(UIControlledApplication application)
    {
        _application = application;
        _control = new LibraryControl();
        application.RegisterDockablePane(PaneId, "Библиотека семейств", new LibraryPaneProvider(_control));

        // UIApplication приходит с первым простоем — это и контекст API для ExternalEvent.
        application.Idling += OnIdling;
        // Что загружено в проект, меняют открытие, закрытие, правка и смена активного вида.
        application.ControlledApplication.DocumentOpened += (_, _) => _control.MarkProjectDirty();
        application.ControlledApplication.DocumentClosed += (_, _) => _control.MarkProjectDirty();
        application.ControlledApplication.DocumentChanged += (_, _) => _control.MarkProjectDirty();
        application.ViewActivated += (_, _) => _control.MarkProjectDirty();
    }

    private void OnIdling(object sender, IdlingEventArgs e)
    {
        if (sender is not UIApplication app) return;
        _application.Idling -= OnIdling;
        _control.Attach(app);
        _control.MarkProjectDirty();
    }

    public void OnShutdown(UIControlledApplication application)
    {
        application.Idling -= OnIdling;
        _control?.Shutdown();
    }
}
