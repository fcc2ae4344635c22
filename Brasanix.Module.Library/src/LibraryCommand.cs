using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Brasanix.Core;

namespace Brasanix.Module.Library;

/// <summary>«Библиотека семейств» — показать панель библиотеки.</summary>
[Transaction(TransactionMode.Manual)]
[BrasanixCommand(BrasanixPanel.Library, "Библиотека семейств",
    Tooltip = "Панель библиотеки: папки с семействами, поиск, загрузка в проект",
    Icon = "folder", Order = 10)]
public class LibraryCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            commandData.Application.GetDockablePane(LibraryModule.PaneId).Show();
            return Result.Succeeded;
        }
        catch (Exception x)
        {
            BrasanixLog.Write("library: панель не показалась: " + x);
            message = x.Message;
            return Result.Failed;
        }
    }
}
