using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Brasanix.Core.Ui;

/// <summary>«Автотестер»: проверки по открытому документу и его семействам, затем отчёт.</summary>
[Transaction(TransactionMode.Manual)]
[BrasanixCommand(BrasanixPanel.Checks, "Автотестер",
    Tooltip = "Все проверки по открытому документу и его семействам, с отчётом",
    Order = 10)]
public class AutotestCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements) =>
        AutotestUi.RunAndShow(commandData.Application) ? Result.Succeeded : Result.Cancelled;
}
