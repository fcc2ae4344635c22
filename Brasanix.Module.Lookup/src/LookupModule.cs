using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Brasanix.Core;
using Brasanix.Core.Ui;
using Brasanix.Module.Lookup.Ui;

namespace Brasanix.Module.Lookup;

/// <summary>
/// Модуль таблиц выбора: отвечает на «lookup.open» — редактор формул открывает им
/// таблицу и перечитывает таблицы сразу после, поэтому окно модальное.
/// </summary>
public class LookupModule : IBrasanixModule
{
    public const string OpenId = "lookup.open";

    public string Id => "lookup";

    public void OnStartup(UIControlledApplication application) => BrasanixBridge.Offer(OpenId, Open);

    public void OnShutdown(UIControlledApplication application) { }

    /// <summary>document — открытое семейство, argument — имя таблицы, которую показать первой (или пусто).</summary>
    static void Open(object document, string argument)
    {
        if (document is not Document doc || !doc.IsFamilyDocument) return;
        var window = new LookupWindow(doc, string.IsNullOrEmpty(argument) ? null : argument);
        BrasanixTheme.Register(window.Resources);
        // UIApplication мост не передаёт — владелец окна главное окно процесса
        RevitWindow.SetOwner(window, RevitWindow.MainWindow(null));
        window.ShowDialog();
    }
}
