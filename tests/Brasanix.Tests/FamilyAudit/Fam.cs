using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Brasanix.Core;
using Brasanix.Module.FamilyAudit.Audit;

namespace Brasanix.Tests.FamilyAudit;

/// <summary>
/// Открытое семейство-стенд и прогон проверок и исправлений так, как их гоняет окно аудита:
/// реестр из сборки модуля, CheckRunner по активному документу, FixRunner по находкам.
/// </summary>
internal sealed class Fam
{
    public Fam(string name = "Окно")
    {
        FamilyAuditRun.EnsureRegistered();
        Doc = Document.NewFamily(name);
        App = new UIApplication(new Application()) { ActiveUIDocument = new UIDocument(Doc) };
        App.Application.Open(Doc);
    }

    public Document Doc { get; }
    public UIApplication App { get; }
    public FamilyManager Fm => Doc.FamilyManager;

    public FamilyParameter Length(string name) => Fm.AddParameter(name, GroupTypeId.Geometry, SpecTypeId.Length, false);
    public FamilyParameter Text(string name) => Fm.AddParameter(name, GroupTypeId.Data, SpecTypeId.String.Text, false);

    public FamilyType Type(string name, params (FamilyParameter P, double V)[] values)
    {
        var type = Fm.NewType(name);
        foreach (var (p, v) in values) Fm.Set(p, v);
        return type;
    }

    public CheckReport Run(params string[] checkIds) =>
        new CheckRunner(App).Run(new RunOptions { CheckIds = checkIds.ToList() });

    public List<Finding> Find(string checkId) => Run(checkId).Findings;

    /// <summary>Все находки проверки — в исправление, как «Исправить всё» в окне.</summary>
    public FixReport Fix(string checkId) => new FixRunner(App).Apply(Find(checkId), null);
}
