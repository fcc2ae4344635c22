using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Brasanix.Core;
using Brasanix.Core.Ui;
using Brasanix.Module.Formula.Ui;

namespace Brasanix.Module.Formula;

/// <summary>
/// Модуль формул: по «formula.open» (документ, имя параметра) другие модули открывают
/// редактор модально и перечитывают значения, когда он закрыт.
/// </summary>
public class FormulaModule : IBrasanixModule
{
    public const string OpenId = "formula.open";

    public string Id => "formula";

    public void OnStartup(UIControlledApplication application)
        => BrasanixBridge.Offer(OpenId, (object doc, string param) =>
        {
            var window = new FormulaWindow((Document)doc, param);
            BrasanixTheme.Register(window.Resources);
            RevitWindow.SetOwner(window, (UIApplication)null);
            window.ShowDialog();
        });

    public void OnShutdown(UIControlledApplication application) { }
}
