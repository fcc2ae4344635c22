// Часть хоста и не больше: читает Brasanix.addin, создаёт названный в нём класс приложения,
// вызывает OnStartup со стенд-ином UIControlledApplication, печатает вкладку, панели, кнопки,
// панели-окна, id моста с обработчиком и модули, что не запустились, затем OnShutdown.
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.UI;
using Brasanix.Core;

var folder = AppContext.BaseDirectory;
var addIn = XDocument.Load(Path.Combine(folder, "Brasanix.addin")).Root.Element("AddIn");
var assembly = Assembly.LoadFrom(Path.Combine(folder, addIn.Element("Assembly").Value));
var app = (IExternalApplication)Activator.CreateInstance(assembly.GetType(addIn.Element("FullClassName").Value, true));

var host = new UIControlledApplication();
Console.WriteLine("OnStartup: " + app.OnStartup(host));
foreach (var tab in host.RibbonTabs)
{
    Console.WriteLine("Вкладка «" + tab + "»");
    foreach (var panel in host.GetRibbonPanels(tab))
    {
        Console.WriteLine("  Панель «" + panel.Name + "»");
        foreach (var item in panel.GetItems())
        {
            if (item is PulldownButton pulldown)
            {
                Console.WriteLine("    Список «" + pulldown.ItemText + "»");
                foreach (var button in pulldown.GetItems())
                    Console.WriteLine("      " + button.ItemText + " → " + button.ClassName);
            }
            else if (item is PushButton push)
                Console.WriteLine("    " + push.ItemText + " → " + push.ClassName);
        }
    }
}
Console.WriteLine("Панели-окна: " + (host.Panes.Count == 0 ? "нет" : string.Join(", ", host.Panes.Values)));
var bridge = new[] { "formula.open", "lookup.open" }.Where(BrasanixBridge.Has).ToList();
Console.WriteLine("Мост: " + (bridge.Count == 0 ? "нет" : string.Join(", ", bridge)));
foreach (var failure in (app as BrasanixApplication)?.StartFailures ?? new List<string>())
    Console.WriteLine("Не запустился: " + failure);
Console.WriteLine("OnShutdown: " + app.OnShutdown(host));
