/*
 * Runs TypeValuesCommand with no document open and with a project open, and expects Cancelled plus
 * a task dialog with the matching message. TaskDialog.Shown is a shared list, so it is locked
 * while searched and the class stays in the global collection.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Brasanix.Module.TypeValues;

namespace Brasanix.Tests.TypeValues;

[Collection("global")]
public class TypeValuesCommandTests
{
    [Theory]
    [InlineData(false, "Нет открытого документа")]
    [InlineData(true, "Это не семейство")]
    public void Execute_RefusesWithoutAFamily(bool project, string said)
    {
        var app = new UIApplication(new Application());
        if (project) app.ActiveUIDocument = new UIDocument(new Document("Проект", false));
        string message = null;

        var result = new TypeValuesCommand().Execute(new ExternalCommandData { Application = app }, ref message, new ElementSet());

        Assert.Equal(Result.Cancelled, result);
        lock (TaskDialog.Shown) Assert.Contains(TaskDialog.Shown, d => d.Title == "Brasanix · Значения типов" && d.MainInstruction == said);
    }
}
