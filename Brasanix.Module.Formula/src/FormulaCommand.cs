using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Brasanix.Core;
using Brasanix.Core.Ui;
using Brasanix.Module.Formula.Ui;

namespace Brasanix.Module.Formula;

/// <summary>
/// «Формулы» — редактор формул открытого семейства: проверка на лету, мастер size_lookup,
/// новые и удаляемые параметры, карта связей.
/// </summary>
[Transaction(TransactionMode.Manual)]
[BrasanixCommand(BrasanixPanel.Family, "Формулы", Scope = BrasanixScope.Family,
    Tooltip = "Редактор формул семейства с проверкой на лету")]
public class FormulaCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var uiApp = commandData?.Application;
        var doc = uiApp?.ActiveUIDocument?.Document;
        if (doc == null || !doc.IsFamilyDocument)
        {
            new TaskDialog("Brasanix · Формулы") { MainInstruction = "Это не семейство", MainContent = "Формулы правятся внутри семейства." }.Show();
            return Result.Cancelled;
        }
        try
        {
            var window = new FormulaWindow(doc);
            BrasanixTheme.Register(window.Resources);
            RevitWindow.SetOwner(window, uiApp);
            window.ShowDialog();
            return window.Applied ? Result.Succeeded : Result.Cancelled;
        }
        catch (Exception x)
        {
            BrasanixLog.Write("formula: окно упало: " + x);
            message = x.Message;
            return Result.Failed;
        }
    }
}
