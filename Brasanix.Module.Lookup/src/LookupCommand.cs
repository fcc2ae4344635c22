using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Brasanix.Core;
using Brasanix.Core.Ui;
using Brasanix.Module.Lookup.Ui;

namespace Brasanix.Module.Lookup;

/// <summary>
/// «Таблицы» — редактор таблиц выбора (size_lookup) открытого семейства.
/// </summary>
[Transaction(TransactionMode.Manual)]
[BrasanixCommand(BrasanixPanel.Family, "Таблицы", Scope = BrasanixScope.Family,
    Tooltip = "Таблицы выбора семейства: правка, проверка и запись",
    LongDescription = "Одна таблица на экране: сетка с отменой и обменом с Excel, типы и единицы столбцов, проверка значений, формулы, которые зовут size_lookup. В семейство ничего не уходит, пока не нажата «Применить».",
    Icon = "table", Order = 40)]
public class LookupCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var uiApp = commandData?.Application;
        var doc = uiApp?.ActiveUIDocument?.Document;
        if (doc == null)
        {
            Say("Нет открытого документа", "Откройте семейство — таблицы выбора живут в нём.");
            return Result.Cancelled;
        }
        if (!doc.IsFamilyDocument)
        {
            Say("Это не семейство", "Таблицы выбора правятся внутри семейства.\n\n"
                + "Выберите нужное семейство в проекте и нажмите «Редактировать семейство».");
            return Result.Cancelled;
        }

        BrasanixUsage.Hit("lookup");
        try
        {
            var window = new LookupWindow(doc);
            BrasanixTheme.Register(window.Resources);
            RevitWindow.SetOwner(window, uiApp);
            window.ShowDialog();
            return window.Applied ? Result.Succeeded : Result.Cancelled;
        }
        catch (Exception x)
        {
            BrasanixLog.Write("таблицы выбора: окно упало: " + x);
            message = x.Message;
            return Result.Failed;
        }
    }

    private static void Say(string title, string text)
    {
        var dlg = new TaskDialog("Brasanix · Таблицы выбора")
        {
            MainInstruction = title,
            MainContent = text,
        };
        dlg.Show();
    }
}
