/*
 * Reports each CAD import or link placed inside the family document as a warning, one report per
 * ImportInstance, and attaches the element id to each report so later handling can locate that
 * instance.
 */
using System.Globalization;
using Autodesk.Revit.DB;
using Brasanix.Core;

namespace Brasanix.Module.FamilyAudit.Checks;

/// <summary>
/// CAD-импорт и CAD-линк внутри семейства. Загоняет в проект слои, типы линий и
/// штриховки с каждым экземпляром.
/// </summary>
[BrasanixCheck("fam.cad.imported", "CAD внутри семейства",
    Scope = CheckScope.FamilyDocument,
    Severity = Severity.Warning,
    Group = "Геометрия",
    Description = "Импортированные и связанные файлы CAD внутри семейства",
    Fix = "fam.fix.remove-cad", Order = 100)]
public class CadImportCheck : IBrasanixCheck
{
    /// <summary>
    /// Data key under which each report carries the instance id, written with the invariant culture
    /// so it reads back the same under any locale.
    /// </summary>
    public const string ImportIdKey = "import-id";

    public void Run(CheckContext ctx)
    {
        var imports = new FilteredElementCollector(ctx.Document)
            .OfClass(typeof(ImportInstance))
            .Cast<ImportInstance>()
            .ToList();

        foreach (var instance in imports)
        {
            string name = instance.SafeName();
            // An unnamed instance falls back to its category name, then to the literal CAD.
            if (string.IsNullOrEmpty(name)) name = instance.Category?.Name ?? "CAD";

            ctx.ReportObject(name,
                instance.IsLinked
                    ? "Связанный файл CAD внутри семейства"
                    : "Импортированная графика CAD внутри семейства",
                "Разойдётся по проекту с каждым экземпляром — со своими слоями, типами линий и штриховками.",
                data: CheckContext.With(ImportIdKey, instance.Id.IdValue().ToString(CultureInfo.InvariantCulture)));
        }
    }
}
