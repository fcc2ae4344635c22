/*
 * Two family-document checks on types. NoTypesCheck reports when no type has a non-blank name.
 * DuplicateTypesCheck picks the parameters to compare from the DuplicateTypes setting and builds a
 * text signature of each named type's values over that one ordered list. It reports each group of
 * two or more types whose signatures are equal. A type with any unreadable value gets a unique
 * signature and so never joins a group.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Brasanix.Core;
using Brasanix.Module.FamilyAudit.Audit;

namespace Brasanix.Module.FamilyAudit.Checks
{
    /// <summary>Семейство без единого типа: в проект встанет безымянный вариант — ни выбрать, ни отличить в спецификации.</summary>
    [BrasanixCheck("fam.types.none", "Нет ни одного типа",
        Scope = CheckScope.FamilyDocument, Severity = Severity.Error, Group = "Типы",
        Description = "В семействе не создано ни одного именованного типа", Order = 40)]
    public class NoTypesCheck : IBrasanixCheck
    {
        public void Run(CheckContext ctx)
        {
            FamilyManager fm = ctx.Document.FamilyManager;
            // Types with blank or whitespace-only names are not counted, so a family whose only
            // type is unnamed is still reported.
            int named = fm.Types.Cast<FamilyType>().Count(t => !string.IsNullOrWhiteSpace(t.Name));
            if (named > 0) return;

            ctx.Report("В семействе не создано ни одного типа",
                "В проект оно встанет единственным безымянным вариантом: ни выбрать, ни отличить в спецификации.");
        }
    }

    /// <summary>Два и более типа с одинаковыми значениями параметров — лишние: в спецификации выбирают, а отличаются они только именем.</summary>
    [BrasanixCheck("fam.types.duplicate", "Одинаковые типы",
        Scope = CheckScope.FamilyDocument, Severity = Severity.Warning, Group = "Типы",
        Description = "Два и более типа с одинаковыми значениями всех параметров", Order = 50)]
    public class DuplicateTypesCheck : IBrasanixCheck
    {
        public void Run(CheckContext ctx)
        {
            FamilyManager fm = ctx.Document.FamilyManager;

            DuplicateTypesMode mode = AuditSettings.Current.DuplicateTypes;

            // The same name-sorted list goes to Signature for every type, so each slot in a
            // signature holds the same parameter for all types.
            List<FamilyParameter> parameters = fm.GetParameters()
                .Where(p => Counts(p, mode))
                .OrderBy(p => p.Definition?.Name, StringComparer.Ordinal)
                .ToList();
            // With no parameter to compare, the check reports nothing rather than calling every
            // type a duplicate.
            if (parameters.Count == 0) return;

            List<FamilyType> types = fm.Types.Cast<FamilyType>().Where(t => !string.IsNullOrWhiteSpace(t.Name)).ToList();
            // Unnamed types are left out here too, and fewer than two named types cannot form a
            // duplicate.
            if (types.Count < 2) return;

            // Example: types A, B and C with signatures "|1|x", "|1|x" and "|2|x" give one group
            // {A, B}, reported with a count of 2; C stands alone and is not reported.
            var groups = types.GroupBy(t => Signature(t, parameters)).Where(g => g.Count() > 1);
            foreach (var group in groups.ToList())
            {
                List<string> names = group.Select(t => t.Name).OrderBy(n => n, StringComparer.CurrentCulture).ToList();
                ctx.ReportObject(
                    string.Join(" · ", names),
                    "Типов с одинаковыми значениями: " + names.Count,
                    "Различий не найдено ни в одном из " + parameters.Count +
                    " параметров " +
                    "(" + ModeText(mode) + "). Что считать дубликатом — в настройках.");
            }
        }

        private static bool Counts(FamilyParameter p, DuplicateTypesMode mode)
        {
            switch (mode)
            {
                // SizeOnly compares only Double-stored parameters, and ExceptText compares every
                // parameter except String-stored ones. Any other mode compares all parameters.
                case DuplicateTypesMode.SizeOnly: return p.StorageType == StorageType.Double;
                case DuplicateTypesMode.ExceptText: return p.StorageType != StorageType.String;
                default: return true;
            }
        }

        private static string ModeText(DuplicateTypesMode mode)
        {
            switch (mode)
            {
                case DuplicateTypesMode.SizeOnly: return "только размерные";
                case DuplicateTypesMode.ExceptText: return "кроме текстовых";
                default: return "все параметры";
            }
        }

        /// <summary>
        /// Ключ типа: значения всех параметров вместе. Число округляется до 9 знаков — чтобы
        /// 3 и 3.0000000001, неразличимое в Revit, не уходили в разные ключи. Параметр, прочитать
        /// который не вышло, даёт ключ-гуид: тип с непрочитанным параметром дубликатом не считать.
        /// </summary>
        private static string Signature(FamilyType type, IEnumerable<FamilyParameter> parameters)
        {
            var sb = new StringBuilder();
            bool failed = false;
            foreach (FamilyParameter p in parameters)
            {
                // The separator is written before every value, even when the read then fails, so
                // each parameter keeps its own slot.
                sb.Append('|');
                try
                {
                    switch (p.StorageType)
                    {
                        case StorageType.Double:
                            double? d = type.AsDouble(p);
                            // Example: 3.0000000001 rounds to 3 at 9 decimals and prints "3" with
                            // "R", the same text as 3.0, so the two values give the same key.
                            sb.Append(d == null ? "-" : Math.Round(d.Value, 9).ToString("R", CultureInfo.InvariantCulture));
                            break;
                        case StorageType.Integer:
                            int? i = type.AsInteger(p);
                            sb.Append(i == null ? "-" : i.Value.ToString(CultureInfo.InvariantCulture));
                            break;
                        case StorageType.String:
                            sb.Append(type.AsString(p) ?? "-");
                            break;
                        case StorageType.ElementId:
                            ElementId id = type.AsElementId(p);
                            // Element ids are compared by their numeric value from
                            // RevitHelpers.IdValue.
                            sb.Append(id == null ? "-" : RevitHelpers.IdValue(id).ToString(CultureInfo.InvariantCulture));
                            break;
                        default:
                            sb.Append('-');
                            break;
                    }
                }
                catch
                {
                    // A failed read only sets the flag and the loop continues; the whole signature
                    // is discarded after the loop.
                    failed = true;
                }
            }

            // A new GUID is different on each call, so this type's key matches no other type and
            // it never lands in a duplicate group.
            if (failed) return Guid.NewGuid().ToString();
            return sb.ToString();
        }
    }
}
