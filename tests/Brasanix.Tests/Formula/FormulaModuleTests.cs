using Autodesk.Revit.UI;
using Brasanix.Core;
using Brasanix.Module.Formula;

namespace Brasanix.Tests.Formula;

[Collection("global")]
public class FormulaModuleTests
{
    [Fact]
    public void StartupOffersFormulaOpen()
    {
        new FormulaModule().OnStartup(new UIControlledApplication());
        Assert.True(BrasanixBridge.Has("formula.open"));
    }
}
