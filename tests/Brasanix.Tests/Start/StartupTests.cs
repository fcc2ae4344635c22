/*
 * Runs the add-in's OnStartup against a UI host and checks the command registry, the bridge and
 * the ribbon built from the command attributes. It also checks the availability class that
 * restricts a command to family documents. BrasanixRegistry and BrasanixBridge are static, so the
 * class sits in the global collection and does not run in parallel with other tests there.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Brasanix.Core;

namespace Brasanix.Tests.Start;

[Collection("global")]
public class StartupTests
{
    [Fact]
    public void OnStartupRegistersModulesAndBuildsTheTabByTheAttributes()
    {
        var app = new BrasanixApplication();
        var host = new UIControlledApplication();

        Assert.Equal(Result.Succeeded, app.OnStartup(host));

        // Проверки и исправления модулей — в реестре, мост предложен.
        Assert.Equal(17, BrasanixRegistry.Checks.Count(c => c.ModuleName == "Brasanix.Module.FamilyAudit.dll"));
        Assert.Contains(BrasanixRegistry.Fixes, f => f.Meta.Id == "fam.fix.remove-cad");
        Assert.True(BrasanixBridge.Has("formula.open"));
        Assert.True(BrasanixBridge.Has("lookup.open"));

        // Панели в порядке BrasanixPanel, кнопки по Order, одна Group — один список.
        var panels = host.GetRibbonPanels(BrasanixApplication.TabName);
        Assert.Equal(new[] { "Библиотека", "Семейство", "Аудит", "Проверки", "Дополнительно" }, panels.Select(p => p.Name));
        var checks = panels.Single(p => p.Name == "Проверки").GetItems();
        Assert.Equal("Brasanix.Core.Ui.AutotestCommand", ((PushButton)checks[0]).ClassName);
        var pulldown = Assert.IsType<PulldownButton>(checks[1]);
        Assert.Equal("Удалить лишнее", pulldown.ItemText);
        Assert.Equal(new[] { "Импортированный CAD", "Лишние параметры", "Неиспользуемые материалы" },
                     pulldown.GetItems().Select(b => b.ItemText));
        // Scope = Family: кнопка доступна только в семействе; Any — доступность решает хост.
        Assert.Null(((PushButton)checks[0]).AvailabilityClassName);
        string only = pulldown.GetItems().Single(b => b.ItemText == "Лишние параметры").AvailabilityClassName;
        // The availability class is looked up by its name across all loaded assemblies and created
        // through reflection. It is then asked about a family document and a project document in
        // turn.
        var availability = (IExternalCommandAvailability)Activator.CreateInstance(
            AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(only)).First(t => t != null));
        var ui = new UIApplication(new Autodesk.Revit.ApplicationServices.Application());
        ui.ActiveUIDocument = new UIDocument(new Document("Дверь", true));
        Assert.True(availability.IsCommandAvailable(ui, null));
        ui.ActiveUIDocument = new UIDocument(new Document("Проект", false));
        Assert.False(availability.IsCommandAvailable(ui, null));
        var values = (PushButton)panels.Single(p => p.Name == "Дополнительно").GetItems().Single(i => i.ItemText == "Значения типов");
        Assert.Equal("Значения типоразмеров таблицей: правка пачкой и обмен с Excel", values.ToolTip);
        Assert.StartsWith("Строки — типоразмеры", values.LongDescription);

        // Shutdown after a successful startup must also succeed.
        Assert.Equal(Result.Succeeded, app.OnShutdown(host));
    }
}
