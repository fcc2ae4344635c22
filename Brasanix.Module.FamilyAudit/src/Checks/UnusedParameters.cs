using Autodesk.Revit.DB;
using Brasanix.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using Brasanix.Module.FamilyAudit.Audit;

namespace Brasanix.Module.FamilyAudit.Checks {
    // Параметр, которого нет ни в одной формуле. Кандидаты: встроенные, общие и параметры-иммуны не
    // трогаются никогда — они обязаны жить, даже когда формула их не видит.
    internal static class Params {
        public const string NameKey = "param";

        // Встроенный: их id меньше ноля. Такие вне кандидатов.
        public static bool IsBuiltIn(FamilyParameter p) {
            try { return RevitHelpers.IdValue(p.Id) < 0; } catch { return true; }
        }

        // Есть ли параметр в формуле хоть кого-то из остальных.
        //
        // Матч — по границе слова, как у Revit: длина_рамы не видит себя в длина_рамы_низ.
        // Вхождение, целиком лежащее внутри другого, более длинного имени параметра, не считается.
        public static bool UsedInFormulas(IEnumerable<FamilyParameter> all, string name) {
            // An empty name counts as used, so it never becomes a removal candidate.
            if (string.IsNullOrEmpty(name)) return true; // пустое имя — удалять его нечем
            var list = all?.ToList() ?? new List<FamilyParameter>();

            // These are the longer names that contain this one, for example "len" inside
            // "len_bottom". A match lying wholly inside one of them is not a use.
            var names = list.Select(p => SafeName(p))
                .Where(n => !string.IsNullOrEmpty(n) && n.Length > name.Length
                    && n.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

            foreach (var p in list) {
                string f;
                try { f = p.Formula; }
                catch { return true; } // не прочитали формулу — считаем использованным, в кандидаты не тащим
                if (string.IsNullOrEmpty(f)) continue;
                if (Mentions(f, name, names)) return true;
            }
            return false;
        }

        // Упомянут ли параметр в этой формуле.
        public static bool MentionedIn(string formula, string name, IEnumerable<string> allNames)
            => !string.IsNullOrEmpty(formula) && !string.IsNullOrEmpty(name)
                && Mentions(formula, name, (allNames ?? Enumerable.Empty<string>())
                    .Where(n => !string.IsNullOrEmpty(n) && n.Length > name.Length
                        && n.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0).ToList());

        // Убирает содержимое строк. В Revit-формулах есть только двойные кавычки, экранирования
        // внутри нет. Длину не трогаем — индексы остаются как были.
        public static string StripText(string formula) {
            if (string.IsNullOrEmpty(formula) || formula.IndexOf('"') < 0) return formula;
            var chars = formula.ToCharArray();
            var inString = false;
            for (int i = 0; i < chars.Length; i++) {
                // Quotes and string contents become spaces, so the length and indices are kept.
                // For example, a quoted "a" becomes three spaces and a following token keeps its
                // index.
                if (chars[i] == '"') { inString = !inString; chars[i] = ' '; }
                else if (inString) chars[i] = ' ';
            }
            return new string(chars);
        }

        private static string SafeName(FamilyParameter p) { try { return p?.Definition?.Name; } catch { return null; } }

        private static bool Mentions(string formula, string name, IList<string> longer) {
            foreach (var at in Occurrences(formula, name)) {
                if (!Standalone(formula, at, name.Length)) continue;
                // Вхождение внутри другого, более длинного имени не считается.
                if (longer.Any(big => Covers(formula, big, at, name.Length))) continue;
                return true;
            }
            return false;
        }

        private static bool Standalone(string formula, int at, int length)
            => !IsNameChar(formula, at - 1) && !IsNameChar(formula, at + length);

        // Буквы Revit-формул — латинские и кириллица, обе попадают в LetterOrDigit.
        private static bool IsNameChar(string text, int index) {
            if (index < 0 || index >= text.Length) return false;
            var c = text[index];
            return char.IsLetterOrDigit(c) || c == '_';
        }

        private static bool Covers(string formula, string big, int at, int length) {
            foreach (var o in Occurrences(formula, big))
                if (o <= at && at + length <= o + big.Length) return true;
            return false;
        }

        private static IEnumerable<int> Occurrences(string text, string what) {
            if (string.IsNullOrEmpty(what)) yield break;
            var from = text.IndexOf(what, StringComparison.OrdinalIgnoreCase);
            while (from >= 0) {
                yield return from;
                // The search advances by one, not by the match length, so overlapping occurrences
                // are all found. The loop stops once no full match can still fit.
                var next = from + 1;
                if (next > text.Length - what.Length) yield break;
                from = text.IndexOf(what, next, StringComparison.OrdinalIgnoreCase);
            }
        }

        // Привязка к параметрам вложенных делает параметр живым, даже никем не упомянутым в формулах.
        public static bool HasAssociations(FamilyParameter p) {
            try { return p.AssociatedParameters != null && p.AssociatedParameters.Size > 0; }
            catch { return true; } // не проверили — считаем, что есть
        }

        // Во всех типах — пусто. Если значений нет ни в одном типе, кандидат уверенный.
        public static bool EmptyInAllTypes(FamilyManager fm, FamilyParameter p) {
            foreach (FamilyType t in fm.Types.Cast<FamilyType>()) {
                try {
                    // A type with no value is skipped. If there are zero types, the result is
                    // true.
                    if (!t.HasValue(p)) continue;
                    switch (p.StorageType) {
                        // Values within 1e-9 of zero count as empty.
                        case StorageType.Double: { var v = t.AsDouble(p); if (v != null && Math.Abs(v.Value) > 1e-9) return false; break; }
                        case StorageType.Integer: { var v = t.AsInteger(p); if (v != null && v.Value != 0) return false; break; }
                        case StorageType.String: { if (!string.IsNullOrWhiteSpace(t.AsString(p))) return false; break; }
                        case StorageType.ElementId: {
                            var v = t.AsElementId(p);
                            // A negative element id, such as a built-in, counts as empty. Only a
                            // positive id counts as a real value.
                            if (v != null && v != ElementId.InvalidElementId && RevitHelpers.IdValue(v) > 0) return false;
                            break;
                        }
                    }
                } catch { return false; } // не смогли прочитать — осторожнее
            }
            return true;
        }
    }

    [BrasanixCheck("fam.params.unused", "Неиспользуемые параметры",
        Group = "Параметры", Scope = CheckScope.FamilyDocument, Order = 60,
        Severity = Core.Severity.Info,
        Description = "Параметр, который не держат ни модель, ни формулы нужных, — кандидат на удаление",
        Fix = "fam.fix.remove-params")]
    public class UnusedParametersCheck : IBrasanixCheck {
        public const string SureKey = "sure";

        // Отбор вынесен в ParamUsage.
        public void Run(CheckContext ctx) {
            foreach (var u in ParamUsage.Analyze(ctx.Document, AuditSettings.Current).Where(u => u.Candidate)) {
                var title = u.Sure
                    ? "Параметр не используется: ни модель, ни формулы его не держат"
                    : "Параметр держится только значением — ни меток, ни формул, ни привязок";
                var details = u.Sure
                    ? "Не встроенный и не общий, без меток и привязок, ни в одной формуле нужного параметра не участвует, во всех типах пуст."
                    : $"Значение стоит в {u.FilledIn} из {u.Types} типах. Связь со " +
                      "спецификациями и фильтрами проекта изнутри семейства не видна — поэтому удалять его или нет, решать по месту.";
                ctx.ReportObject(u.Name, title, details, default, null,
                    CheckContext.With(Params.NameKey, u.Name, SureKey, u.Sure ? "1" : "0"));
            }
        }
    }

    // Сведения об одном параметре: сколько типов его заполняют и что его держит.
    public sealed class ParamUse {
        public bool IsInstance;
        public int FilledIn;
        public int Types;

        // Ничто не держит — кандидат на удаление.
        public bool Candidate => Holds.Count == 0;

        // Кандидат и пуст во всех типах.
        public bool Sure => Candidate && FilledIn == 0;

        public string Name = string.Empty;
        public string Group = string.Empty;
        public string Kind = string.Empty;
        public List<string> Holds = new List<string>();
    }
}
