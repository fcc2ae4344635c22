/*
 * Holds several family-document checks over geometry and materials: forms whose material is not
 * tied to a family parameter, families where every form is visible at all three detail levels, and
 * materials loaded but not among the ids counted as in use. Describe builds the name and id label
 * that the material check reports.
 */
using Autodesk.Revit.DB;
using Brasanix.Core;
using Brasanix.Module.FamilyAudit.Audit;

namespace Brasanix.Module.FamilyAudit.Checks;

internal static class Geometry
{
    /// <summary>«Имя · Id» — кого именно править.</summary>
    internal static string Describe(Element element)
    {
        // An element with an empty name falls back to its runtime type name, so an unnamed
        // Extrusion with id 512 is described as Extrusion · 512.
        string name = element.SafeName();
        if (string.IsNullOrEmpty(name)) name = element.GetType().Name;
        return name + " · " + element.Id.IdValue();
    }
}

[BrasanixCheck("fam.geometry.material", "Материал не параметризован",
    Scope = CheckScope.FamilyDocument,
    Severity = Severity.Info,
    Group = "Геометрия",
    Description = "Материал задан «По категории» и не выведен в параметр",
    Order = 120)]
public class MaterialCheck : IBrasanixCheck
{
    public void Run(CheckContext ctx)
    {
        var manager = ctx.Document.FamilyManager;
        var forms = new FilteredElementCollector(ctx.Document)
            .OfClass(typeof(GenericForm))
            .Cast<GenericForm>()
            .ToList();

        foreach (var form in forms)
        {
            // Forms without a material parameter are skipped, as are those whose material is
            // already driven by a family parameter.
            var parameter = form.get_Parameter(BuiltInParameter.MATERIAL_ID_PARAM);
            if (parameter == null) continue;
            // GetAssociatedFamilyParameter может бросить исключение — тогда считаем, что привязки нет.
            FamilyParameter? associated = null;
            try { associated = manager.GetAssociatedFamilyParameter(parameter); }
            catch { }
            if (associated != null) continue;

            var id = parameter.AsElementId();
            // A null id or a non-positive id value is taken as the By Category setting; anything
            // else is a fixed material whose name goes into the hint.
            bool byCategory = id == null || id.IdValue() <= 0;
            string title = byCategory
                ? "Материал стоит «По категории» и не выведен в параметр"
                : "Материал задан жёстко и не выведен в параметр";
            string hint = byCategory
                ? "В проекте такой материал не переопределить через тип."
                : "Сейчас «" + MaterialName(ctx, id) + "». В проекте его не переопределить: материал прибит к форме, а не к параметру семейства.";
            ctx.ReportObject(Geometry.Describe(form), title, hint);
        }
    }

    private static string MaterialName(CheckContext ctx, ElementId id)
    {
        // Returns a dash when the id does not resolve to a Material, when its name is null, or
        // when the lookup throws.
        try { return ctx.Document.GetElement(id) is Material material ? (material.Name ?? "—") : "—"; }
        catch { return "—"; }
    }
}

/// <summary>
/// Ищет семейства, у которых ни одна форма не скрыта ни на одном уровне детализации.
/// </summary>
[BrasanixCheck("fam.geometry.detail-level", "Детализация не используется",
    Scope = CheckScope.FamilyDocument,
    Severity = Severity.Info,
    Group = "Геометрия",
    Description = "Вся геометрия видна на всех трёх уровнях детализации",
    Order = 135)]
public class DetailLevelCheck : IBrasanixCheck
{
    public void Run(CheckContext ctx)
    {
        var forms = new FilteredElementCollector(ctx.Document)
            .OfClass(typeof(GenericForm))
            .Cast<GenericForm>()
            .ToList();
        if (forms.Count == 0) return;

        int inspected = 0, trimmed = 0;
        foreach (var form in forms)
        {
            FamilyElementVisibility visibility;
            // A form whose visibility cannot be read is skipped and not counted as inspected.
            try { visibility = form.GetVisibility(); }
            catch { continue; }

            inspected++;
            if (!visibility.IsShownInCoarse
                || !visibility.IsShownInMedium
                || !visibility.IsShownInFine) trimmed++;
        }

        // Reports only when at least one form was inspected and none is hidden at any level: with
        // five forms and one hidden in coarse, nothing is reported.
        if (inspected == 0 || trimmed > 0) return;

        ctx.Report($"Все {inspected} форм видны на всех уровнях детализации",
            "Ни одна форма не скрыта на «низком» или «среднем», поэтому на дальнем плане семейство весит столько же, сколько на ближнем. "
            + "Что именно прятать, решает автор — автоматически не трогаем.");
    }
}

[BrasanixCheck("fam.materials.unused", "Неиспользуемые материалы",
    Scope = CheckScope.FamilyDocument,
    Severity = Severity.Info,
    Group = "Геометрия",
    Description = "Материал загружен в семейство, но не назначен ни одной форме",
    Fix = "fam.fix.remove-materials", Order = 130)]
public class UnusedMaterialsCheck : IBrasanixCheck
{
    public const string MaterialIdKey = "material-id";

    public void Run(CheckContext ctx)
    {
        // Id values counted as in use; a loaded material whose id value appears here is not
        // reported.
        var used = FamilyStats.UsedMaterialIds(ctx.Document);
        var materials = new FilteredElementCollector(ctx.Document)
            .OfClass(typeof(Material))
            .Cast<Material>()
            .ToList();

        var settings = AuditSettings.Current;
        foreach (var material in materials)
        {
            var id = material.Id.IdValue();
            if (used.Contains(id)) continue;
            // Материалы-исключения из настроек не показываем.
            if (settings.IsMaterialException(material.Name)) continue;

            // The material id travels in the report data under MaterialIdKey, so a handler can
            // find the material again from the report.
            ctx.Report(material, "Материал загружен в семейство, но не назначен ни одной форме",
                "Тянет за собой параметры внешнего вида и текстуры, а в проект приезжает вместе с семейством.",
                data: CheckContext.With(MaterialIdKey, id.ToString()));
        }
    }
}
