using Autodesk.Revit.UI;
using Brasanix.Core;
using Brasanix.Module.Lookup;

namespace Brasanix.Tests.Lookup;

[Collection("global")]
public class LookupModuleTests
{
    [Fact]
    public void OnStartup_OffersLookupOpen()
    {
        new LookupModule().OnStartup(new UIControlledApplication());
        Assert.True(BrasanixBridge.Has("lookup.open"));
    }
}
