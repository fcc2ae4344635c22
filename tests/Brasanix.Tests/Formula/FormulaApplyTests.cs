/*
 * Runs FormulaApply over four edits on the door family from FormulaFamily: create a yes/no
 * parameter, change the area formula, give a reporting parameter a formula and remove the text
 * parameter. The first test expects the reporting edit to fail alone while the other three are
 * written. The second posts a warning and an error before the run and expects the whole batch to
 * roll back.
 */
using System.Linq;
using Autodesk.Revit.DB;
using Brasanix.Core;
using Brasanix.Module.Formula.Engine;

namespace Brasanix.Tests.Formula;

public class FormulaApplyTests
{
    /// <summary>
    /// Create and Remove turn an edit into adding or deleting a parameter; Was matches the area
    /// formula the family already holds.
    /// </summary>
    private static FormulaEdit[] Edits() =>
    [
        new FormulaEdit { Name = "Широкая", Create = true, Kind = BrasanixParamKind.YesNo, Group = "Размеры", Now = "Ширина > 700 мм" },
        new FormulaEdit { Name = "Площадь", Was = "Ширина * Высота", Now = "Ширина * 2 м" },
        new FormulaEdit { Name = "Отчётный", Now = "Ширина" },
        new FormulaEdit { Name = "Марка", Remove = true },
    ];

    [Fact]
    public void WritesEditsAndABadOneFailsAlone()
    {
        var doc = FormulaFamily.Make();
        var res = FormulaApply.Run(doc, Edits());

        var fm = doc.FamilyManager;
        // Applied counts the creation and the removal along with the area change; Отчётный is the
        // single failure and does not stop the rest.
        Assert.Equal((3, 1, 1, false), (res.Applied, res.Created, res.Removed, res.RolledBack));
        Assert.Equal("Отчётный", Assert.Single(res.Failed).Name);
        Assert.False(string.IsNullOrEmpty(res.Failed[0].Error));
        Assert.Null(fm.get_Parameter("Отчётный").Formula);
        Assert.Equal("Ширина * 2 м", fm.get_Parameter("Площадь").Formula);
        var wide = fm.get_Parameter("Широкая");
        // The new parameter lands in the geometry group while the edit names "Размеры", so this
        // check pins that mapping.
        Assert.Equal(("Ширина > 700 мм", SpecTypeId.Boolean.YesNo, GroupTypeId.Geometry),
            (wide.Formula, wide.Definition.GetDataType(), wide.Definition.GetGroupTypeId()));
        Assert.Null(fm.get_Parameter("Марка"));
        Assert.StartsWith("Записано правок: 3, из них новых параметров: 1, удалено: 1.", res.Summary);
    }

    [Fact]
    public void RevitErrorOnCommitRollsEverythingBack()
    {
        var doc = FormulaFamily.Make();
        // The warning is posted beside the error so the test can show that only the error reaches
        // the summary.
        doc.PostFailure(FailureSeverity.Warning, "предупреждение");
        doc.PostFailure(FailureSeverity.Error, "Семейство не перестраивается");
        var res = FormulaApply.Run(doc, Edits());

        Assert.True(res.RolledBack);
        Assert.Equal(0, res.Applied);
        Assert.Null(doc.FamilyManager.get_Parameter("Широкая"));
        // After the rollback the area formula, Марка and the absence of Широкая are all as
        // FormulaFamily built them.
        Assert.Equal("Ширина * Высота", doc.FamilyManager.get_Parameter("Площадь").Formula);
        Assert.NotNull(doc.FamilyManager.get_Parameter("Марка"));
        Assert.Contains("Семейство не перестраивается", res.Summary);
        Assert.DoesNotContain("предупреждение", res.Summary);
    }
}
