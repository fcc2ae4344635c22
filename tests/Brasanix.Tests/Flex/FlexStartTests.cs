/*
 * Covers the flex module's pieces outside the engine: reloading an edited family into its project,
 * the config file, stored bounds for each family, the queue that hands jobs to Revit through an
 * external event, and the command that shows the dockable pane. The config test saves the file
 * text first and restores or deletes it in finally. The bounds test uses family names with a GUID
 * suffix so that runs do not collide, and ForgetAll clears what it stored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Brasanix.Module.Flex;
using Brasanix.Module.Flex.Engine;

namespace Brasanix.Tests.Flex;

/// <summary>Перезагрузка в проект, настройки, рамки, очередь к Revit и команда панели.</summary>
[Collection("global")]
public class FlexStartTests
{
    [Fact]
    public void FamilyReload_finds_the_parent_project_and_loads_the_family_into_it()
    {
        var app = new Application();
        var project = app.Open(new Document("Квартира", false));
        var family = project.Add(new Family { Name = "Полка" });
        project.Add(new FamilySymbol { Name = "600", Family = family });
        var famDoc = project.EditFamily(family);
        famDoc.FamilyManager.NewType("600");
        famDoc.FamilyManager.NewType("750");
        var ui = new UIApplication(app);

        // Parent finds the project from which the family was opened with EditFamily; a family
        // document opened on its own has no parent and gives null.
        Assert.Same(project, FamilyReload.Parent(ui, famDoc));
        // Into is expected to return null here, and afterwards the project holds type 750 of the
        // same family.
        Assert.Null(FamilyReload.Into(famDoc, project));
        Assert.Contains(project.Elements.OfType<FamilySymbol>(), s => s.Name == "750" && s.Family == family);
        Assert.Null(FamilyReload.Parent(ui, app.Open(Document.NewFamily("Стол"))));
    }

    [Fact]
    public void FlexConfig_saves_and_loads_and_refuses_a_zero_step()
    {
        string path = FlexConfig.FilePath;
        string kept = File.Exists(path) ? File.ReadAllText(path) : null;
        try
        {
            Assert.True(new FlexConfig { LoFactor = 0.25, HiFactor = 3, FineStep = 0.5, Remember = false }.Save());
            var back = FlexConfig.Load();
            Assert.Equal((0.25, 3.0, 0.5, false), (back.LoFactor, back.HiFactor, back.FineStep, back.Remember));

            // A zero coarse step appended to the file is refused on load, leaving the step at 10.
            File.AppendAllText(path, "крупный-шаг = 0\n");
            Assert.Equal(10, FlexConfig.Load().CoarseStep);
        }
        finally
        {
            if (kept == null) File.Delete(path);
            else File.WriteAllText(path, kept);
        }
    }

    [Fact]
    public void BoundsStore_remembers_bounds_per_family_until_ForgetAll()
    {
        string family = "Полка " + Guid.NewGuid().ToString("N");
        var store = BoundsStore.For(family);
        store.Set("Ширина", 100, 2500);
        store.Save();

        // The bounds are read back through a new For call after Save, and a different family name
        // finds nothing.
        Assert.True(BoundsStore.For(family).TryGet("Ширина", out var lo, out var hi));
        Assert.Equal((100.0, 2500.0), (lo, hi));
        Assert.False(BoundsStore.For("Стол " + Guid.NewGuid().ToString("N")).TryGet("Ширина", out _, out _));

        // ForgetAll reports at least one, since this family was just saved; other families may be
        // counted too.
        Assert.True(BoundsStore.ForgetAll() >= 1);
        Assert.False(BoundsStore.For(family).TryGet("Ширина", out _, out _));
    }

    [Fact]
    public void FlexQueue_runs_the_latest_job_then_the_refresh_when_the_host_pumps()
    {
        var queue = new FlexQueue();
        var ran = new List<string>();
        // The job posted before Attach never runs. Of the two jobs posted after it, only the
        // latest runs, and its exception does not stop the refresh that follows when Pump runs the
        // queued events.
        queue.Post(app => ran.Add("до подъёма"));
        queue.Attach();
        queue.Post(app => ran.Add("первая"));
        queue.Post(app => { ran.Add("вторая"); throw new InvalidOperationException("сбой"); });
        queue.PostRefresh(app => ran.Add("обновление"));

        ExternalEvent.Pump(new UIApplication(new Application()));

        Assert.Equal(new[] { "вторая", "обновление" }, ran);
        // Want keeps the last value for each name, and TakeWanted hands the values over and clears
        // them, so the second call is empty.
        queue.Want("Ширина", 700.0);
        queue.Want("Ширина", 800.0);
        Assert.Equal(800.0, queue.TakeWanted()["Ширина"]);
        Assert.Empty(queue.TakeWanted());
        queue.Dispose();
    }

    sealed class HiddenPane : IDockablePaneProvider
    {
        /// <summary>
        /// The pane is hidden by default so that the command test starts from a hidden pane.
        /// </summary>
        public void SetupDockablePane(DockablePaneProviderData data) => data.VisibleByDefault = false;
    }

    [Fact]
    public void FlexCommand_shows_the_hidden_pane()
    {
        // Registration is skipped if the pane already exists, so the test still works after
        // another test has registered it.
        if (!DockablePane.PaneExists(FlexModule.PaneId))
            new UIControlledApplication().RegisterDockablePane(FlexModule.PaneId, "Brasanix · Флекс", new HiddenPane());
        var ui = new UIApplication(new Application());
        ui.GetDockablePane(FlexModule.PaneId).Hide();

        string message = null;
        // Execute receives only the UI application and must return Succeeded with the pane shown.
        var result = new FlexCommand().Execute(new ExternalCommandData { Application = ui }, ref message, new ElementSet());

        Assert.Equal(Result.Succeeded, result);
        Assert.True(ui.GetDockablePane(FlexModule.PaneId).IsShown());
    }
}
