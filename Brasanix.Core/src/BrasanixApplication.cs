using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.UI;
using Brasanix.Core.Ui;

namespace Brasanix.Core
{
    /// <summary>
    /// Точка входа надстройки (её называет Brasanix.addin): загружает модули рядом с ядром,
    /// регистрирует их проверки и исправления, запускает модули и строит вкладку «Brasanix».
    /// </summary>
    public class BrasanixApplication : IExternalApplication
    {
        public const string TabName = "Brasanix";

        private static readonly Dictionary<BrasanixPanel, string> PanelTitles = new Dictionary<BrasanixPanel, string>
        {
            [BrasanixPanel.Library] = "Библиотека",
            [BrasanixPanel.Family] = "Семейство",
            [BrasanixPanel.Audit] = "Аудит",
            [BrasanixPanel.Checks] = "Проверки",
            [BrasanixPanel.Extra] = "Дополнительно",
        };

        private readonly List<IBrasanixModule> _modules = new List<IBrasanixModule>();

        /// <summary>Модули, которые не запустились: «модуль — причина».</summary>
        public List<string> StartFailures { get; } = new List<string>();

        public Result OnStartup(UIControlledApplication application)
        {
            var commands = new List<(Type Type, BrasanixCommandAttribute Meta)>();
            foreach (var assembly in LoadModules())
            {
                BrasanixRegistry.RegisterFromAssembly(assembly);
                foreach (var type in TypesOf(assembly).Where(t => t.IsPublic && !t.IsAbstract))
                {
                    if (typeof(IBrasanixModule).IsAssignableFrom(type) && type.GetConstructor(Type.EmptyTypes) != null)
                        StartModule(type, application);
                    var meta = type.GetCustomAttribute<BrasanixCommandAttribute>();
                    if (meta != null && typeof(IExternalCommand).IsAssignableFrom(type))
                        commands.Add((type, meta));
                }
            }

            BuildRibbon(application, commands);
            AfterUpdate(application);
            return Result.Succeeded;
        }

        public Result OnShutdown(UIControlledApplication application)
        {
            foreach (var module in _modules)
            {
                try { module.OnShutdown(application); }
                catch (Exception ex) { BrasanixLog.Write("start: модуль " + module.Id + " не остановился", ex); }
            }
            _modules.Clear();
            return Result.Succeeded;
        }

        /// <summary>Ядро и каждый Brasanix.Module.*.dll из папки ядра.</summary>
        private static IEnumerable<Assembly> LoadModules()
        {
            var core = typeof(BrasanixApplication).Assembly;
            yield return core;
            string folder = Path.GetDirectoryName(core.Location);
            foreach (var file in Directory.GetFiles(folder, "Brasanix.Module.*.dll").OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
            {
                Assembly assembly = null;
                try { assembly = Assembly.LoadFrom(file); }
                catch (Exception ex) { BrasanixLog.Write("start: модуль " + Path.GetFileName(file) + " не загрузился", ex); }
                if (assembly != null) yield return assembly;
            }
        }

        private static IEnumerable<Type> TypesOf(Assembly assembly)
        {
            // Типы, которые не загрузились (например, окна без WPF), пропускаются.
            try { return assembly.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { return ex.Types.Where(t => t != null); }
        }

        private void StartModule(Type type, UIControlledApplication application)
        {
            try
            {
                var module = (IBrasanixModule)Activator.CreateInstance(type);
                module.OnStartup(application);
                _modules.Add(module);
            }
            catch (Exception ex)
            {
                var reason = (ex as TargetInvocationException)?.InnerException ?? ex;
                StartFailures.Add(type.Assembly.GetName().Name + " — " + reason.GetType().Name + ": " + reason.Message.Trim());
                BrasanixLog.Write("start: модуль " + type.FullName + " не запустился", reason);
            }
        }

        /// <summary>Панель на каждую BrasanixPanel, кнопки по Order; команды одной Group — в одном списке.</summary>
        private static void BuildRibbon(UIControlledApplication application, List<(Type Type, BrasanixCommandAttribute Meta)> commands)
        {
#if !DEBUG
            commands.RemoveAll(c => c.Meta.DebugOnly);
#endif
            application.CreateRibbonTab(TabName);
            foreach (var panelGroup in commands.GroupBy(c => c.Meta.Panel).OrderBy(g => g.Key))
            {
                var panel = application.CreateRibbonPanel(TabName, PanelTitles[panelGroup.Key]);
                var ordered = panelGroup.OrderBy(c => c.Meta.Order).ThenBy(c => c.Meta.Title, StringComparer.CurrentCulture).ToList();
                var pulldowns = new Dictionary<string, PulldownButton>();
                foreach (var (type, meta) in ordered)
                {
                    if (string.IsNullOrEmpty(meta.Group))
                    {
                        panel.AddItem(ButtonData(type, meta));
                        continue;
                    }
                    if (!pulldowns.TryGetValue(meta.Group, out var pulldown))
                    {
                        pulldown = (PulldownButton)panel.AddItem(new PulldownButtonData("Brasanix." + meta.Group, meta.Group));
                        pulldowns[meta.Group] = pulldown;
                    }
                    pulldown.AddPushButton(ButtonData(type, meta));
                }
            }
        }

        private static PushButtonData ButtonData(Type type, BrasanixCommandAttribute meta)
        {
            var data = new PushButtonData(type.FullName, meta.Title, type.Assembly.Location, type.FullName)
            {
                ToolTip = meta.Tooltip,
                LongDescription = meta.LongDescription,
            };
            // Scope: кнопка доступна только в семействе или только в проекте; Any — как решит хост.
            if (meta.Scope == BrasanixScope.Family) data.AvailabilityClassName = typeof(FamilyOnlyAvailability).FullName;
            if (meta.Scope == BrasanixScope.Project) data.AvailabilityClassName = typeof(ProjectOnlyAvailability).FullName;
            return data;
        }

        /// <summary>
        /// Версия, что стартует, отличается от прошлой запущенной — значит, было обновление:
        /// тост «после обновления» показывается один раз, когда у хоста уже есть главное окно.
        /// </summary>
        private static void AfterUpdate(UIControlledApplication application)
        {
            try
            {
                string file = Path.Combine(BrasanixPaths.Ensure(BrasanixPaths.Config), "last-version.txt");
                string current = BrasanixUpdate.Current.ToString();
                string last = File.Exists(file) ? File.ReadAllText(file).Trim() : null;
                File.WriteAllText(file, current);
                if (last == null || last == current) return;

                EventHandler<Autodesk.Revit.UI.Events.IdlingEventArgs> once = null;
                once = (sender, e) =>
                {
                    application.Idling -= once;
                    try { UpdateToast.Show(application.MainWindowHandle, current, null); }
                    catch (Exception ex) { BrasanixLog.Write("start: тост после обновления не показан", ex); }
                };
                application.Idling += once;
            }
            catch (Exception ex)
            {
                BrasanixLog.Write("start: версия не прочитана", ex);
            }
        }
    }
}
