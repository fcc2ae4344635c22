/*
 * Walks the tree of model families loaded into a family document. It opens each editable nested
 * family for editing and checks it for CAD imports, Revit warnings, duplicate parameter names and
 * unused parameters. NestedWalk lists a document's loaded model families, with their
 * placed-instance counts and in-place flag. NestedFamiliesCheck.Run starts a recursive Walk from
 * the context document: it reports unplaced children, opens each child name once, inspects it,
 * recurses into it and closes it without saving. A name set shared by all levels and a depth limit
 * from settings bound the descent, and failures are logged or reported per family while the walk
 * continues.
 */
using Autodesk.Revit.DB;
using Brasanix.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using Brasanix.Module.FamilyAudit.Audit;

namespace Brasanix.Module.FamilyAudit.Checks {
    // Обход дерева вложенных семейств. Это отдельная ось аудита: внутри вложенного может жить CAD,
    // миллион линий и полторы сотни мусорных параметров, и снаружи этого не видно вовсе.
    //
    // Открывать вложенное ОБЯЗАТЕЛЬНО от doc.EditFamily и не Dispose-ить этот документ: его закрывают
    // без сохранения сразу после разбора.
    internal static class NestedWalk {
        /// <summary>
        /// Any null, unnamed or uncategorised family, any non-model category, and any exception
        /// while reading these all give false.
        /// </summary>
        internal static bool IsModel(Family f) {
            try {
                return f != null && !string.IsNullOrEmpty(f.Name) && f.FamilyCategory != null
                    && f.FamilyCategory.CategoryType == CategoryType.Model;
            } catch {
                return false;
            }
        }

        // Экземпляров каждого семейства в этом документе. Считается один раз на документ.
        private static Dictionary<long, int> PlacedCounts(Document doc) {
            var counts = new Dictionary<long, int>();
            // Counts instances per family id: each FamilyInstance adds one to its symbol's family,
            // and instances whose family can't be read are skipped. Three instances of one family
            // give {id: 3}.
            foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance))) {
                try {
                    var fam = (e as FamilyInstance)?.Symbol?.Family;
                    if (fam == null) continue;
                    var id = RevitHelpers.IdValue(fam.Id);
                    counts.TryGetValue(id, out var n);
                    counts[id] = n + 1;
                } catch { }
            }
            return counts;
        }

        // Семейства, загруженные в этот документ. Это и есть вложенные.
        internal static List<NestedFamily> Children(Document doc, string path, int depth) {
            var placed = PlacedCounts(doc);
            var result = new List<NestedFamily>();
            // Each model family loaded here becomes one NestedFamily whose path is the parent path
            // plus " → " and its name.
            foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(Family))) {
                if (!(e is Family fam) || !IsModel(fam)) continue;

                bool inPlace = false;
                try {
                    var p = fam.get_Parameter(BuiltInParameter.FAMILY_HOSTING_INPLACE);
                    // inPlace is true only when the hosting parameter reads exactly 1; a missing
                    // parameter or a read error leaves it false.
                    inPlace = p != null && p.AsInteger() == 1;
                } catch { }

                // TryGetValue leaves n at 0 for a family with no instances, which Surface then
                // reports as loaded but never placed.
                placed.TryGetValue(RevitHelpers.IdValue(fam.Id), out var n);
                result.Add(new NestedFamily(fam, path + " → " + fam.Name, depth, inPlace, n));
            }
            return result;
        }
    }

    [BrasanixCheck("fam.nested.audit", "Вложенные семейства",
        Group = "Вложенные", Scope = CheckScope.FamilyDocument, Order = 200,
        Severity = Core.Severity.Info,
        Description = "Обходит дерево вложенных семейств: CAD внутри, лишние параметры, предупреждения и загруженное впустую")]
    public class NestedFamiliesCheck : IBrasanixCheck {
        public void Run(CheckContext ctx) {
            // limit counts levels: with 1, direct children are listed and surfaced but none is
            // opened.
            var limit = AuditSettings.Current.NestedDepth;
            if (limit < 1) { ctx.Log("предел глубины меньше единицы, обход выключен"); return; }

            // Names are compared ordinally and shared by every recursion level, so the final count
            // is distinct nested names, not occurrences.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // The document title stands in when the context has no family name.
            var root = ctx.FamilyName ?? RevitHelpers.SafeTitle(ctx.Document);

            var opened = 0;
            Walk(ctx, ctx.Document, root, 1, limit, seen, ref opened);
            ctx.Log($"вложенных разобрано: {seen.Count}, документов открыто: {opened}");
        }

        private void Walk(CheckContext ctx, Document doc, string path, int depth, int limit,
            HashSet<string> seen, ref int opened) {
            foreach (var nested in NestedWalk.Children(doc, path, depth)) {
                // Cancellation is checked before each child, and every recursion level returns
                // separately.
                if (ctx.IsCanceled) return;

                // Surface runs before the seen check, so an unplaced family is reported under each
                // parent that loads it, even though its insides are inspected once.
                Surface(ctx, nested);
                if (!seen.Add(nested.Family.Name)) continue;

                // Children of the root are at depth 1; with limit 3, children at depth 3 are
                // reported here instead of opened.
                if (depth >= limit) {
                    ctx.ReportObject(nested.Path, $"Глубже предела в {limit} уровня не смотрели",
                        "Что внутри этого вложенного — неизвестно. Предел задаётся в настройках.",
                        Core.Severity.Info);
                    continue;
                }
                if (!Editable(nested.Family)) {
                    ctx.ReportObject(nested.Path, "Вложенное нельзя открыть на редактирование",
                        "Внутрь заглянуть не получится: семейство нередактируемое или на месте.",
                        Core.Severity.Info);
                    continue;
                }

                ctx.Step($"Вложенные: {nested.Family.Name} — разобрано {seen.Count}", 0, 0);

                Document sub = null;
                try {
                    // The opened document stays open through Inside and the recursive Walk, and
                    // finally closes it unsaved, so deeper documents close before their parent.
                    sub = doc.EditFamily(nested.Family);
                    if (sub == null) {
                        ctx.ReportObject(nested.Path, "Вложенное не открылось", "EditFamily вернул пусто. Внутрь заглянуть не удалось.", Core.Severity.Info);
                        // continue still runs finally, where sub is null and nothing is closed.
                        continue;
                    }
                    opened++;
                    Inside(ctx, sub, nested);
                    // sub becomes the parent document, so grandchildren are opened from it; opened
                    // counts successful opens across all levels.
                    Walk(ctx, sub, nested.Path, depth + 1, limit, seen, ref opened);
                } catch (Exception ex) {
                    ctx.Log("«" + nested.Path + "» открыть не вышло: " + ex.Message);
                    ctx.ReportObject(nested.Path, "Вложенное не удалось открыть", ex.Message, Core.Severity.Info);
                } finally {
                    // A failing Close is swallowed so the remaining siblings are still walked.
                    try { sub?.Close(false); } catch { }
                }
            }
        }

        // EditFamily кидает исключение на нередактируемых и на семействах на месте: их не
        // открыть на редактирование. Это не ошибка аудита.
        private static bool Editable(Family f) {
            // Any exception while reading the flags counts as not editable, giving an info report
            // instead of an open attempt.
            try { return f.IsEditable && !f.IsInPlace; } catch { return false; }
        }

        private static void Surface(CheckContext ctx, NestedFamily nested) {
            // Only families with zero placed instances go on.
            if (nested.Placed > 0) return;

            if (IsProfile(nested.Family)) {
                ctx.Log("«" + nested.Path + "»: профиль, экземпляров и не должно быть");
            } else {
                // default passes the zero value of Severity rather than a named level.
                ctx.ReportObject(nested.Path, "Вложенное загружено, но ни разу не размещено",
                    "Вес несёт, геометрии не даёт. Если это заготовка на будущее — лучше держать её отдельным файлом.",
                    default);
            }
        }

        private static bool IsProfile(Family f) {
            // A profile family is recognised by comparing its category id value with the built-in
            // profile category.
            try { return f?.FamilyCategory != null && RevitHelpers.IdValue(f.FamilyCategory.Id) == (long)BuiltInCategory.OST_ProfileFamilies; }
            catch { return false; }
        }

        private static void Inside(CheckContext ctx, Document sub, NestedFamily nested) {
            Try(ctx, () => {
                // Each inspection has its own Try, so one failing still lets the others report.
                var cad = new FilteredElementCollector(sub).OfClass(typeof(ImportInstance)).GetElementCount();
                if (cad > 0)
                    ctx.ReportObject(nested.Path, $"CAD внутри вложенного: импортов {cad}",
                        "Главный источник веса и мусорных слоёв, и снаружи его не видно вовсе.",
                        Core.Severity.Warning);
            });

            Try(ctx, () => {
                var warnings = sub.GetWarnings();
                if (warnings.Count > 0)
                    ctx.ReportObject(nested.Path, $"Предупреждения Revit внутри вложенного: {warnings.Count}",
                        warnings.Take(2).Select(w => w.GetDescriptionText()).FirstOrDefault(), default);
            });

            // Здесь только то, что снаружи и не разглядеть.
            Try(ctx, () => Parameters(ctx, sub, nested));
        }

        // Два сигнала.
        //
        // Первый: два параметра с одним именем — формулы и привязки ведут себя непредсказуемо.
        //
        // Второй: неиспользуемый параметр внутри вложенного. Удалять его надо внутри самого того
        // семейства, здесь он только считается.
        private static void Parameters(CheckContext ctx, Document sub, NestedFamily nested) {
            var fm = sub.FamilyManager;
            if (fm == null) return;
            var all = fm.GetParameters();

            // Names are grouped ignoring case under the current culture, so "Width" and "width"
            // form one duplicate; at most five names are listed.
            var dupes = all.Where(p => !string.IsNullOrEmpty(p.Definition?.Name))
                .GroupBy(p => p.Definition.Name, StringComparer.CurrentCultureIgnoreCase)
                .Where(g => g.Count() > 1).Select(g => g.Key).ToList();
            if (dupes.Count > 0)
                ctx.ReportObject(nested.Path, $"Одинаковые имена параметров внутри вложенного: {dupes.Count}",
                    "Формулы и привязки ведут себя непредсказуемо. " + string.Join(", ", dupes.Take(5)), Core.Severity.Warning);

            int junk = 0;
            var settings = AuditSettings.Current;
            foreach (var p in all) {
                var name = p.Definition?.Name;
                if (string.IsNullOrEmpty(name)) continue;
                // Filters run in order: immune prefix, built-in, shared, formula-driven,
                // associated, mentioned in another formula; only a parameter passing all of them
                // and empty in every type counts as junk.
                if (settings.HasImmunePrefix(name) || Params.IsBuiltIn(p) || p.IsShared) continue;
                if (!string.IsNullOrEmpty(p.Formula) || p.IsDeterminedByFormula) continue;
                // Only the other parameters' formulas are searched, since p itself is filtered out
                // of the list by id.
                if (Params.HasAssociations(p) || Params.UsedInFormulas(all.Where(x => x.Id != p.Id), name)) continue;
                if (Params.EmptyInAllTypes(fm, p)) junk++;
            }

            if (junk > 0)
                ctx.ReportObject(nested.Path, $"Неиспользуемых параметров внутри вложенного: {junk}",
                    "Ни формул, ни привязок, ни значений. Удалять надо внутри самого вложенного семейства.",
                    Core.Severity.Info);
        }

        // Один осмотр вложенного падает — разбираем остальных дальше, но причину в журнал.
        private static void Try(CheckContext ctx, Action step) {
            // Only the message is logged; no report is raised for a failed step.
            try { step(); }
            catch (Exception ex) { ctx.Log("разбор вложенного: " + ex.Message); }
        }
    }
}
