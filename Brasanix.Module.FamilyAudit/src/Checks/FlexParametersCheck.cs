/*
 * Probes each length or angle family parameter on every named type by scaling its value by two
 * configured multipliers, regenerating, and reporting either a regeneration failure or the
 * difference from a snapshot taken before any probe. Each probe runs in its own sub-transaction
 * that is rolled back in a finally block, so every probe starts from the family's own values. The
 * starting type is restored at the end. A name-and-value key skips repeat probes when several
 * types share a value, and a closing Info report gives the counts.
 */
using System.Globalization;
using Autodesk.Revit.DB;
using Brasanix.Core;
using Brasanix.Module.FamilyAudit.Audit;

namespace Brasanix.Module.FamilyAudit.Checks;

/// <summary>
/// Двигаем размерные параметры на каждом типе и смотрим, перестраивается ли
/// геометрия; каждую пробу откатываем.
/// </summary>
[BrasanixCheck("fam.flex.params", "Размерные параметры",
    Scope = CheckScope.FamilyDocument,
    Severity = Severity.Warning,
    Group = "Флекс",
    Description = "Двигает размерные параметры по каждому типу и проверяет, перестраивается ли геометрия",
    ChangesDocument = true, Order = 150)]
public class FlexParametersCheck : IBrasanixCheck
{
    public void Run(CheckContext ctx)
    {
        var doc = ctx.Document;
        var manager = doc.FamilyManager;
        var parameters = manager.GetParameters();
        // Flexable decides which parameters are probed; if none qualify, a single Info report
        // explains what was skipped and nothing in the document is touched.
        var flexed = parameters.Where(Flexable).ToList();
        if (flexed.Count == 0)
        {
            ctx.Report("Флексить нечего: ни одного изменяемого размерного параметра",
                $"Всего параметров {parameters.Count}. Мимо идут параметры с формулой, " +
                "отчётные, только для чтения, нечисловые и с нулевым значением.",
                Severity.Info);
            return;
        }

        var types = manager.Types.Cast<FamilyType>().Where(t => !string.IsNullOrEmpty(t.Name)).ToList();
        // Unnamed types are dropped; when that leaves nothing, the current type alone is probed,
        // so a family with only an unnamed type still gets checked.
        if (types.Count == 0 && manager.CurrentType != null) types.Add(manager.CurrentType);
        if (types.Count == 0)
        {
            ctx.Report("Флексить нечего: в семействе нет ни одного типа");
            return;
        }

        // Taken once, before any change; every probe is compared against this same baseline.
        var before = FlexSnapshot.Take(doc);
        var startType = manager.CurrentType;
        var seen = new HashSet<string>(StringComparer.Ordinal);
        int runs = 0, candidates = 0;
        int total = types.Count * flexed.Count;

        // Типы снаружи: параметр дан типу, и при той же величине перерешивать не надо.
        foreach (var type in types)
        {
            if (ctx.IsCanceled) break;
            try { manager.CurrentType = type; }
            catch (Exception ex)
            {
                ctx.Log($"на тип «{type.Name}» не переключиться: {ex.Message}");
                continue;
            }

            foreach (var parameter in flexed)
            {
                if (ctx.IsCanceled) break;
                // Counted before the skips below, so progress still reaches total when values are
                // zero, unreadable or repeated.
                candidates++;
                string name = parameter.Definition?.Name ?? "параметр";

                double? current;
                try { current = type.AsDouble(parameter); }
                catch { continue; }
                if (current == null || Math.Abs(current.Value) < 1e-9) continue;

                // The round-trip format keeps full precision, so only exactly equal values
                // collide: Width at 0.5 on two types yields the key Width|0.5 twice, and the
                // second type is skipped for that parameter.
                string key = name + "|" + current.Value.ToString("R", CultureInfo.InvariantCulture);
                if (!seen.Add(key)) continue;

                var settings = AuditSettings.Current;
                foreach (double multiplier in new[] { settings.FlexMultiplier1, settings.FlexMultiplier2 })
                {
                    if (ctx.IsCanceled) break;

                    // With a current value of 600 and multipliers 0.5 and 2, the probes set 300
                    // and then 1200.
                    double target = current.Value * multiplier;
                    string scale = multiplier.ToString(CultureInfo.CurrentCulture);
                    ctx.Step($"Флекс: {name} × {scale} — тип «{type.Name}»", candidates, total);
                    runs++;

                    using var sub = new SubTransaction(doc);
                    sub.Start();
                    try
                    {
                        manager.Set(parameter, target);
                        string? failure = Flex.Regenerate(doc);
                        string where = $"Параметр «{name}» × {scale} на типе «{type.Name}»";
                        if (failure != null)
                        {
                            ctx.ReportObject(name, "Геометрия не перестраивается при этом значении",
                                where + ". Revit сообщил: " + failure,
                                Severity.Warning);
                            // Leaving through continue still passes through the finally block, so
                            // the rollback happens on this path too.
                            continue;
                        }
                        Flex.ReportDifference(ctx, name, where, before, doc, visibilityIsNews: true);
                    }
                    catch (Exception ex)
                    {
                        // A rejected value is reported at the lower Info level, while a
                        // geometry failure is a Warning.
                        ctx.ReportObject(name, "Значение не принимается",
                            $"{name} × {scale} на типе «{type.Name}»: {ex.Message}", Severity.Info);
                    }
                    finally
                    {
                        sub.RollBack();
                    }
                }
            }
        }

        // Restores the type that was active before the loop; a failure here is ignored so the
        // summary is still reported.
        try { if (startType != null) manager.CurrentType = startType; } catch { }

        ctx.Report($"Флекс охватил {flexed.Count} параметров из {parameters.Count} " +
                   $"по {types.Count} типам — проб сделано {runs}",
            "Остальные не флексятся: формулы, отчётные, только для чтения, нечисловые и с нулевым значением. " +
            "Одинаковое значение параметра в разных типах пробуется один раз.",
            Severity.Info);
    }

    /// <summary>
    /// Accepts only Double-stored parameters whose definition is Length or Angle and that are
    /// neither reporting nor read-only; formula-driven ones are excluded only while the
    /// FlexSkipFormula setting is on. Any exception while reading these properties rejects the
    /// parameter.
    /// </summary>
    private static bool Flexable(FamilyParameter p)
    {
        try
        {
            if (p.StorageType != StorageType.Double) return false;
            if (AuditSettings.Current.FlexSkipFormula)
            {
                if (p.IsDeterminedByFormula) return false;
                if (!string.IsNullOrEmpty(p.Formula)) return false;
            }
            if (p.IsReporting) return false;
            if (p.IsReadOnly) return false;
            var dataType = p.Definition.GetDataType();
            return dataType == SpecTypeId.Length || dataType == SpecTypeId.Angle;
        }
        catch
        {
            return false;
        }
    }
}
