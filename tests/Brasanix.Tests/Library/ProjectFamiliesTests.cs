/*
 * Builds a project with one door family, two types and one placed instance, refreshes a
 * ProjectFamilies snapshot and checks how library entries compare with it.
 */
using Autodesk.Revit.DB;
using Brasanix.Module.Library.Engine;

namespace Brasanix.Tests.Library;

public class ProjectFamiliesTests
{
    [Fact]
    public void State_of_file_is_absent_loaded_or_outdated()
    {
        var project = new Document("Проект", false);
        var door = project.Add(new Family { Name = "Дверь", FamilyCategory = new Category(BuiltInCategory.OST_Doors, "Двери") });
        var wide = project.Add(new FamilySymbol { Name = "900", Family = door });
        project.Add(new FamilySymbol { Name = "800", Family = door });
        project.Add(new FamilyInstance { Symbol = wide });

        var snapshot = new ProjectFamilies();
        snapshot.Refresh(project, "2025", documentViewShown: true);

        var loaded = Assert.Single(snapshot.Loaded);
        // Placed counts instances of the whole family, PlacedByType counts them per type name.
        Assert.Equal(("Дверь", "Двери", 1, 1), (loaded.Name, loaded.Category, loaded.Placed, loaded.PlacedByType["900"]));
        Assert.Equal(ProjectState.Absent, snapshot.StateOf(new FamilyEntry { Name = "Окно" }, out _));
        // The name matches regardless of case, and the types match as a set: 800 and 900 cover
        // both project types.
        Assert.Equal(ProjectState.Loaded, snapshot.StateOf(new FamilyEntry { Name = "дверь", Types = { "800", "900" } }, out _));
        // A type only in the file and a type only in the project each make the entry Outdated, and
        // the note names both.
        Assert.Equal(ProjectState.Outdated, snapshot.StateOf(new FamilyEntry { Name = "Дверь", Types = { "900", "1000" } }, out var note));
        Assert.Contains("нет в проекте: 1000", note);
        Assert.Contains("нет в файле: 800", note);
    }
}
