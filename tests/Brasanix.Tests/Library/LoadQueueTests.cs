/*
 * Drives LoadQueue against an application holding open family documents and a project. Run sets
 * Finished to capture results, enqueues the requests, and expects the queue busy until the
 * external event is pumped and idle after, so a whole batch is handled in one pumped pass. The
 * tests cover loading with chosen types, unloading by element id, keeping an existing family when
 * overwriting is off, loading and placing a type, open-file requests for missing files, and the
 * case with no active document.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Brasanix.Module.Library.Engine;

namespace Brasanix.Tests.Library;

/// <summary>Очередь внешних событий стенд-ина общая на процесс — коллекция "global".</summary>
[Collection("global")]
public class LoadQueueTests
{
    /// <summary>
    /// Opens a family document with the given types under a /lib path so load requests can find it
    /// by that path.
    /// </summary>
    static Document FamilyFile(Application app, string name, params string[] types)
    {
        var doc = Document.NewFamily(name, new Category(BuiltInCategory.OST_Doors, "Двери"));
        foreach (var type in types) doc.FamilyManager.NewType(type);
        doc.PathName = "/lib/" + name + ".rfa";
        app.Open(doc);
        return doc;
    }

    /// <summary>
    /// results stays null if Finished is not raised during the pump, and the caller's assertions
    /// then fail.
    /// </summary>
    static List<LoadResult> Run(UIApplication ui, LoadQueue queue, params LoadRequest[] requests)
    {
        List<LoadResult> results = null;
        queue.Finished = r => results = r;
        queue.Enqueue(requests);
        // Busy from Enqueue until the pump, so the work runs in the external event and not inside
        // Enqueue.
        Assert.True(queue.Busy);
        ExternalEvent.Pump(ui);
        Assert.False(queue.Busy);
        return results;
    }

    [Fact]
    public void Loads_families_with_chosen_types_and_deletes_one()
    {
        var app = new Application();
        var project = app.Open(new Document("Проект", false));
        var ui = new UIApplication(app) { ActiveUIDocument = new UIDocument(project) };
        FamilyFile(app, "Дверь", "900", "800", "700");
        FamilyFile(app, "Окно", "A", "B");
        var queue = new LoadQueue();

        var loaded = Run(ui, queue,
            new LoadRequest { Path = "/lib/Дверь.rfa", Name = "Дверь" },
            new LoadRequest { Path = "/lib/Окно.rfa", Name = "Окно", TypeNames = { "B", "Нет" } });

        // Without TypeNames all three door types load; the window asked for B and a missing Нет,
        // so it loads one type, stays Ok and names the missing type in Problem.
        Assert.Equal(new[] { (true, 3), (true, 1) }, loaded.Select(r => (r.Ok, r.TypesLoaded)));
        Assert.Contains("«Нет»", loaded[1].Problem);
        Assert.Equal("/lib/Окно.rfa", loaded[1].Path);
        var window = project.Elements.OfType<Family>().Single(f => f.Name == "Окно");
        Assert.Equal(new[] { "B" }, window.GetFamilySymbolIds().Select(id => project.GetElement(id).Name));
        Assert.Equal(3, project.Elements.OfType<FamilySymbol>().Count(s => s.Family.Name == "Дверь"));

        // Unloading finds the family by its element id in the project, not by path, and its types
        // go with it.
        var deleted = Run(ui, queue, new LoadRequest { Name = "Окно", Unload = true, DocumentId = window.Id.Value });

        Assert.True(Assert.Single(deleted).Ok);
        Assert.DoesNotContain(project.Elements, e => e is Family f && f.Name == "Окно" || e is FamilySymbol s && s.Family == window);
        Assert.Contains(project.Elements, e => e is Family f && f.Name == "Дверь");
    }

    [Fact]
    public void Without_overwrite_the_family_already_in_the_project_stays()
    {
        var app = new Application();
        var project = app.Open(new Document("Проект", false));
        var ui = new UIApplication(app) { ActiveUIDocument = new UIDocument(project) };
        var source = FamilyFile(app, "Дверь однопольная", "800x2100");
        var queue = new LoadQueue();
        Run(ui, queue, new LoadRequest { Path = source.PathName, Name = "Дверь однопольная" });
        var family = project.Elements.OfType<Family>().Single();
        // The source gains a type after the first load; with Overwrite off the second load must
        // fail and keep the same family object with its single type.
        source.FamilyManager.NewType("700x2100");

        var again = Run(ui, queue, new LoadRequest { Path = source.PathName, Name = "Дверь однопольная", Overwrite = false });

        Assert.False(Assert.Single(again).Ok);
        Assert.Same(family, project.Elements.OfType<Family>().Single());
        Assert.Equal(new[] { "800x2100" }, family.GetFamilySymbolIds().Select(id => project.GetElement(id).Name));
    }

    [Fact]
    public void Load_and_place_activates_the_chosen_type_and_places_it()
    {
        var app = new Application();
        var project = app.Open(new Document("Проект", false));
        var ui = new UIApplication(app) { ActiveUIDocument = new UIDocument(project) };
        FamilyFile(app, "Дверь", "900", "800");
        var queue = new LoadQueue();
        var placed = false;
        // Placed is a callback separate from Finished, raised when the instance is placed.
        queue.Placed = () => placed = true;

        Run(ui, queue, new LoadRequest { Path = "/lib/Дверь.rfa", Name = "Дверь", PlaceAfterLoad = true, TypeNames = { "800" } });

        var instance = Assert.Single(project.Elements.OfType<FamilyInstance>());
        Assert.Equal("800", instance.Symbol.Name);
        // The chosen type must be active for it to be placed.
        Assert.True(instance.Symbol.IsActive);
        Assert.True(placed);
    }

    [Fact]
    public void Each_deferred_request_of_one_pass_gets_its_result()
    {
        var app = new Application();
        var project = app.Open(new Document("Проект", false));
        var ui = new UIApplication(app) { ActiveUIDocument = new UIDocument(project) };

        // Neither file exists on disk; each request still gets its own result, in order, with the
        // same problem text.
        var results = Run(ui, new LoadQueue(),
            new LoadRequest { Action = FamilyAction.OpenFile, Path = "/lib/Дверь.rfa", Name = "Дверь" },
            new LoadRequest { Action = FamilyAction.OpenFile, Path = "/lib/Окно.rfa", Name = "Окно" });

        Assert.Equal(new[] { "Дверь", "Окно" }, results.Select(r => r.Name));
        Assert.All(results, r => Assert.Equal("файла нет на месте", r.Problem));
    }

    [Fact]
    public void Without_a_document_requests_come_back_failed()
    {
        var app = new Application();
        var ui = new UIApplication(app);

        // With no active UI document the request comes back failed instead of throwing.
        var results = Run(ui, new LoadQueue(), new LoadRequest { Path = "/lib/Дверь.rfa", Name = "Дверь" });

        Assert.Equal("нет открытого документа", Assert.Single(results).Problem);
    }
}
