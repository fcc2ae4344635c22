using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Brasanix.Core;
using Brasanix.Core.Ui;
using Brasanix.Module.TypeValues.Ui;

namespace Brasanix.Module.TypeValues;

/// <summary>
/// «Значения типов» — таблица типоразмеров одного открытого семейства.
/// Сетка «параметр × тип», выделение прямоугольником, правка пачкой,
/// «Задать значение» и обмен через обычный буфер обмена.
/// </summary>
[Transaction(TransactionMode.Manual)]
[BrasanixCommand(BrasanixPanel.Extra, "Значения типов", Scope = BrasanixScope.Family,
    Tooltip = "Значения типоразмеров таблицей: правка пачкой и обмен с Excel",
    LongDescription = "Строки — типоразмеры, столбцы — параметры. Выделение прямоугольником, «Задать значение» на пачку ячеек, Ctrl+C и Ctrl+V в Excel и обратно. В семейство ничего не уходит, пока не нажата «Записать».",
    Icon = "values", Order = 50)]
public class TypeValuesCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        // The application is passed as the owner source for the window below.
        var uiApp = commandData?.Application;
        var doc = uiApp?.ActiveUIDocument?.Document;
        // A null command data, application or active document all end here as a cancel, not a
        // failure.
        if (doc == null)
        {
            Say("Нет открытого документа", "Откройте семейство — таблица работает по нему.");
            return Result.Cancelled;
        }
        // The grid reads family types, so a project document is refused before any window is
        // built.
        if (!doc.IsFamilyDocument)
        {
            Say("Это не семейство", "Значения типоразмеров правятся внутри семейства.\n\n"
                + "Выберите нужное семейство в проекте и нажмите «Редактировать семейство» — таблица откроется там же, где формулы.");
            return Result.Cancelled;
        }

        // Usage is counted only once the document has passed both checks.
        BrasanixUsage.Hit("type-values");
        try
        {
            return Show();
        }
        catch (Exception x)
        {
            BrasanixLog.Write("значения типов: окно упало: " + x);
            message = x.Message;
            return Result.Failed;
        }

        // Окно — в своей функции: без WPF проверки выше работают, а сбой загрузки окна ловит catch.
        Result Show()
        {
            var window = new TypeValuesWindow(doc);
            BrasanixTheme.Register(window.Resources);
            RevitWindow.SetOwner(window, uiApp);
            window.ShowDialog();
            // Closing without applying reports Cancelled, so Revit treats the run as having
            // changed nothing.
            return window.Applied ? Result.Succeeded : Result.Cancelled;
        }
    }

    private static void Say(string title, string text)
    {
        var dlg = new TaskDialog("Brasanix · Значения типов")
        {
            MainInstruction = title,
            MainContent = text,
        };
        dlg.Show();
    }
}
