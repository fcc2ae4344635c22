/*
 * Exercises the flex panel engine on the Shelf family: reading a snapshot, writing and restoring
 * values, committing with warnings, running through types and parameter values, and boundary
 * search. Shelf.Make builds a fresh document, Shelf.State captures its state for comparison, and
 * Shelf.Why is the reason reported when the shelf breaks; these tests treat widths of 800 and 1000
 * as working and 1100 and above as breaking. FlexConfig.Current is static and sets ranges and
 * steps, so the tests that depend on it reset it to defaults. Each run is expected to leave the
 * document as it found it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Brasanix.Core;
using Brasanix.Module.Flex.Engine;

namespace Brasanix.Tests.Flex;

/// <summary>Пробы панели флекса на стенд-ине семейства: чтение, запись, откат, прогоны, граница.</summary>
[Collection("global")]
public class FlexEngineTests
{
    /// <summary>
    /// Reads a fresh snapshot on every call so that values reflect the current document; Single
    /// fails if the name is missing or repeated.
    /// </summary>
    static FlexParam Param(Document doc, string name) => FlexSnapshot.Read(doc).Params.Single(p => p.Name == name);

    [Fact]
    public void Read_gives_types_kinds_groups_formulas_locks_and_ranges()
    {
        FlexConfig.Current = new FlexConfig();
        var snap = FlexSnapshot.Read(Shelf.Make());

        Assert.Equal(("Полка", "Мебель", "600"), (snap.FamilyName, snap.Category, snap.CurrentType));
        Assert.Equal(new[] { "600", "900", "1200" }, snap.Types);
        var kinds = snap.Params.ToDictionary(p => p.Name, p => p.Kind);
        Assert.Equal(BrasanixParamKind.Length, kinds["Ширина"]);
        Assert.Equal(BrasanixParamKind.Integer, kinds["Полок"]);
        Assert.Equal(BrasanixParamKind.YesNo, kinds["Видна"]);
        Assert.Equal(BrasanixParamKind.Text, kinds["Марка"]);
        Assert.Equal(new[] { "Зависимости", "Размеры", "Данные" }, snap.Groups);

        // Глубина is the only parameter driven by a formula and is locked for that reason, while
        // Площадь is locked as a reporting parameter.
        var formula = Assert.Single(snap.Formulas);
        Assert.Equal(("Глубина", "Ширина / 2", "Значение ведёт формула"), (formula.Name, formula.Formula, formula.Locked));
        Assert.StartsWith("Отчётный", snap.Params.Single(p => p.Name == "Площадь").Locked);

        // 600 мм × 0,5…1,5 → 300…900 с шагом 1 мм; значение 0 берёт рамку «ноль».
        var width = snap.Params.Single(p => p.Name == "Ширина");
        Assert.Equal((600.0, "мм", true), (Math.Round(width.Number, 6), width.Unit, width.Editable));
        Assert.Equal((300.0, 900.0, 1.0), (Math.Round(width.Lo, 6), Math.Round(width.Hi, 6), width.Step));
        // With factors 0.25 and 4 and a coarse step of 50: 600 × 0.25 = 150, 600 × 4 = 2400, and
        // the step becomes 50.
        FlexConfig.Current = new FlexConfig { LoFactor = 0.25, HiFactor = 4, CoarseStep = 50 };
        width = FlexSnapshot.Read(Shelf.Make()).Params.Single(p => p.Name == "Ширина");
        Assert.Equal((150.0, 2400.0, 50.0), (Math.Round(width.Lo, 6), Math.Round(width.Hi, 6), width.Step));
        FlexConfig.Current = new FlexConfig();
    }

    [Fact]
    public void Apply_writes_each_value_and_Restore_leaves_the_document_as_it_was()
    {
        var doc = Shelf.Make();
        var before = Shelf.State(doc);
        // The metadata is read once and reused for Restore below.
        var meta = FlexSnapshot.Read(doc).Params;

        // Three kinds go in one call: a length in mm as a double, text as a string and yes/no as a
        // bool.
        var done = ParamWrite.Apply(doc, meta, new Dictionary<string, object> { ["Ширина"] = 800.0, ["Марка"] = "П-2", ["Видна"] = false });
        Assert.Equal(3, done.Count);
        Assert.All(done, r => Assert.False(r.Broken));
        Assert.Equal(800, Shelf.Width(doc), 6);
        Assert.Equal("П-2", FlexSnapshot.Read(doc).Params.Single(p => p.Name == "Марка").Text);

        // Restoring the original values gives three results, and Shelf.State must then match the
        // captured state exactly.
        var back = ParamWrite.Restore(doc, meta, new Dictionary<string, object> { ["Ширина"] = 600.0, ["Марка"] = "П-1", ["Видна"] = true });
        Assert.Equal(3, back.Count);
        Assert.Equal(before, Shelf.State(doc));
    }

    [Fact]
    public void Apply_refuses_a_value_that_breaks_and_keeps_the_ones_before()
    {
        var doc = Shelf.Make();
        // Values apply in dictionary order: Высота 400 succeeds first, then Ширина 1100 breaks and
        // is rejected, so the width stays 600 while the height change is kept.
        var done = ParamWrite.Apply(doc, FlexSnapshot.Read(doc).Params,
            new Dictionary<string, object> { ["Высота"] = 400.0, ["Ширина"] = 1100.0 });

        Assert.False(done[0].Broken);
        Assert.True(done[1].Broken);
        Assert.Equal(Shelf.Why, done[1].Reason);
        Assert.Equal(600, Shelf.Width(doc), 6);
        Assert.Equal("400", FlexSnapshot.Read(doc).Params.Single(p => p.Name == "Высота").Text);
    }

    [Fact]
    public void Commit_swallows_warnings_and_counts_forms_whose_visibility_changed()
    {
        var doc = Shelf.Make();
        var box = doc.Add(new GenericForm());
        doc.Add(new GenericForm());

        // The posted warning must not break the commit, and only the one form whose Visible
        // changed is counted.
        var outcome = FlexEngine.Commit(doc, "Флекс: Видна = Нет", () =>
        {
            box.Visible = false;
            doc.PostFailure(FailureSeverity.Warning, "Элементы перекрываются");
        }, honor: true);

        Assert.False(outcome.Broken);
        Assert.Equal(1, outcome.VisibilityChanges);
    }

    [Fact]
    public void TypeRun_marks_the_broken_type_and_restores_the_current_one()
    {
        var doc = Shelf.Make();
        var before = Shelf.State(doc);
        var steps = new List<string>();

        // The progress callback receives the type name, a zero-based index and the total, hence at
        // + 1 in the label; type 1200 breaks and the current type is restored afterwards.
        var run = TypeRun.Run(doc, (name, at, total) => steps.Add(name + " " + (at + 1) + "/" + total), null);

        Assert.Equal(new[] { "600 1/3", "900 2/3", "1200 3/3" }, steps);
        var fault = Assert.Single(run.Broken);
        Assert.Equal(("1200", Shelf.Why), (fault.Type, fault.Reason));
        Assert.Equal(before, Shelf.State(doc));
        Assert.Contains("1200 — " + Shelf.Why, TypeRun.Report(run));
    }

    [Fact]
    public void ParamRun_reports_the_edge_that_breaks_and_rolls_everything_back()
    {
        var doc = Shelf.Make();
        var before = Shelf.State(doc);
        FlexConfig.Current = new FlexConfig();

        // Each listed value is one trial, so Total is 2; 100 works and 1500 breaks, reported in mm
        // as the upper edge because Low is false.
        var run = ParamRun.Run(doc, FlexSnapshot.Read(doc).Params,
            new Dictionary<string, double[]> { ["Ширина"] = new[] { 100.0, 1500.0 } });

        Assert.Equal(2, run.Total);
        var fault = Assert.Single(run.Broken);
        Assert.Equal(("Ширина", 1500.0, false, "мм", Shelf.Why), (fault.Name, fault.Value, fault.Low, fault.Unit, fault.Reason));
        Assert.Equal(before, Shelf.State(doc));
        Assert.StartsWith("Ломаются: Ширина на ", ParamRun.Report(run));
    }

    [Fact]
    public void BoundarySearch_finds_the_working_zone_and_the_break_to_one_step()
    {
        FlexConfig.Current = new FlexConfig();
        var doc = Shelf.Make();
        var before = Shelf.State(doc);
        var tried = new List<double>();

        // The search covers 100 to 1500 starting from 600, with a progress callback and a cancel
        // check that never cancels. It tries 600, then 1500, then 100; since 100 works, WorksLo is
        // 100, and the upper break is narrowed to one step, working at or below 1000 and breaking
        // just above it.
        var found = BoundarySearch.Run(doc, Param(doc, "Ширина"), 100, 1500, 600, (value, at) => tried.Add(value), () => false);

        Assert.Equal((true, false, false, false), (found.BrokeHi, found.BrokeLo, found.AllGood, found.NoStart));
        Assert.Equal(100, found.WorksLo, 6);
        Assert.InRange(found.WorksHi, 999, 1000);
        Assert.InRange(found.BreaksHi, 1000.000001, 1001);
        // Steps counts every value tried, including the start and both ends.
        Assert.Equal(tried.Count, found.Steps);
        Assert.Equal(new[] { 600.0, 1500.0, 100.0 }, tried.Where(v => v == 600 || v == 1500 || v == 100));
        Assert.Equal(before, Shelf.State(doc));
        Assert.Contains("Сверху ломается на", BoundarySearch.Report(found, "мм"));
    }

    [Fact]
    public void BoundarySearch_all_good_no_start_and_cancel()
    {
        FlexConfig.Current = new FlexConfig();
        var doc = Shelf.Make();
        var meta = Param(doc, "Ширина");

        // The start and both ends of 300 to 900 all work, so the search stops after three steps
        // with AllGood.
        var good = BoundarySearch.Run(doc, meta, 300, 900, 600, null, null);
        Assert.True(good.AllGood);
        Assert.Equal(3, good.Steps);

        // Starting at 1200, which breaks, the search gives up after one step with NoStart, and the
        // report quotes Shelf.Why.
        var broken = BoundarySearch.Run(doc, meta, 300, 1500, 1200, null, null);
        Assert.True(broken.NoStart);
        Assert.Equal(1, broken.Steps);
        Assert.Contains(Shelf.Why, BoundarySearch.Report(broken, "мм"));

        int steps = 0;
        // The cancel check sees the latest step index set by the progress callback; once it
        // reaches 3, the search stops as Canceled rather than AllGood, and the width is back at
        // 600.
        var stopped = BoundarySearch.Run(doc, meta, 100, 1500, 600, (v, at) => steps = at, () => steps >= 3);
        Assert.True(stopped.Canceled);
        Assert.False(stopped.AllGood);
        Assert.Equal(3, stopped.Steps);
        Assert.Equal(600, Shelf.Width(doc), 6);
    }
}
