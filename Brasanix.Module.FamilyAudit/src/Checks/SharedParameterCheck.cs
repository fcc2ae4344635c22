/*
 * Checks each shared parameter of a family document against the definitions loaded from the shared
 * parameter files set in the audit settings. Run loads the catalog once and logs its load
 * problems. If no definition was read, it stops with a single warning. Otherwise each shared
 * parameter is looked up by GUID first, and by name only to explain why the GUID missed. A GUID
 * hit goes to Matched, which compares the name and then maps the file's data type through
 * StorageOf to the parameter's storage type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Brasanix.Core;
using Brasanix.Module.FamilyAudit.Audit;

namespace Brasanix.Module.FamilyAudit.Checks
{
    /// <summary>
    /// Общие параметры семейства ОБЯЗАНЫ совпадать с ФОП по идентификатору. Они переносятся в проект,
    /// где по ним водят колонки спецификаций; параметр с тем же именем, но другим идентификатором,
    /// в отчёте неотличим — и заполнят одну из двух.
    /// </summary>
    [BrasanixCheck("fam.params.shared-guid", "Общий параметр не из ФОП",
        Scope = CheckScope.FamilyDocument, Severity = Severity.Error, Group = "Параметры",
        Description = "Идентификатор общего параметра сверяется с файлами общих параметров",
        Order = 65)]
    public class SharedParameterCheck : IBrasanixCheck
    {
        public void Run(CheckContext ctx)
        {
            List<string> files = AuditSettings.Current.SharedParameterFiles;
            // With no files configured the check only writes to the log and reports nothing, so an
            // unset path never shows up as a family error.
            if (files == null || files.Count == 0)
            {
                ctx.Log("файлы общих параметров не заданы, сверять не с чем");
                return;
            }

            SharedCatalog catalog = SharedParameterFiles.Load(files);
            // Load problems go to the log as they arrive; they reach the report only when nothing
            // at all was read.
            foreach (string p in catalog.Problems) ctx.Log(p);

            if (catalog.Count == 0)
            {
                // One warning per document here replaces what would otherwise be a "not in any
                // file" warning on every shared parameter checked against an empty catalog.
                ctx.Report("Ни один файл общих параметров не прочитался",
                    catalog.Problems.Count > 0
                        ? string.Join("; ", catalog.Problems)
                        : "Файлы указаны, но определений в них не нашлось. Пути задаются в настройках проверки.",
                    Severity.Warning);
                return;
            }

            FamilyManager fm = ctx.Document.FamilyManager;
            foreach (FamilyParameter p in fm.GetParameters())
            {
                // IsShared turns an exception into false, so parameters whose shared flag cannot
                // be read are skipped like non-shared ones.
                if (!IsShared(p)) continue;
                string name = p.Definition?.Name;
                if (string.IsNullOrEmpty(name)) continue;

                Guid guid;
                // A parameter whose GUID cannot be read is logged and skipped, not reported,
                // because there is nothing to compare it with.
                try { guid = p.GUID; }
                catch (Exception ex)
                {
                    ctx.Log($"«{name}»: идентификатор не прочитался — {ex.Message}");
                    continue;
                }

                // The GUID is the identity. A parameter with the right GUID but a new name lands
                // in Matched, not in the name branch below.
                if (catalog.ByGuid.TryGetValue(guid, out SharedDefinition def))
                {
                    Matched(ctx, p, name, def);
                    continue;
                }

                if (catalog.ByName.TryGetValue(name, out List<SharedDefinition> same) && same.Count > 0)
                {
                    // Only the first definition with this name is quoted in the message, even when
                    // several files define it.
                    SharedDefinition first = same[0];
                    ctx.ReportObject(name, "Имя есть в ФОП, а идентификатор другой",
                        $"В семействе {guid}, в «{first.File}» — {first.Guid}. " +
                        "Revit считает это разными параметрами: в спецификации проекта появятся две колонки " +
                        "с одним именем, и заполнена будет не та. В самом семействе это никак не видно.",
                        Severity.Error);
                    continue;
                }

                // This is reached only when neither the GUID nor the name matched. It is a warning
                // because the parameter may come from a file that is not configured here.
                ctx.ReportObject(name, "Общего параметра нет ни в одном ФОП",
                    $"Идентификатор {guid}. Просмотрено файлов: {catalog.Files}, " +
                    $"определений: {catalog.Count}. Либо параметр из чужого ФОП, " +
                    "либо заведён мимо стандарта.",
                    Severity.Warning);
            }
        }

        /// <summary>
        /// Идентификатор совпал: сверяются ещё имя и тип данных с определением из ФОП.
        /// </summary>
        private static void Matched(CheckContext ctx, FamilyParameter p, string name, SharedDefinition def)
        {
            // A CurrentCulture comparison is case-sensitive, so a difference in letter case alone
            // is reported.
            if (!string.Equals(def.Name, name, StringComparison.CurrentCulture))
            {
                ctx.ReportObject(name, "Имя разошлось с ФОП",
                    $"Идентификатор верный, а в «{def.File}» параметр назван " +
                    $"«{def.Name}». Переименовали здесь, а не в стандарте.",
                    Severity.Warning);
            }

            StorageType? expected = StorageOf(def.DataType);
            // When StorageOf returns null for the data type, the storage comparison is skipped
            // entirely.
            if (expected == null) return;
            StorageType actual;
            // A storage type that cannot be read also ends the check silently.
            try { actual = p.StorageType; } catch { return; }
            if (actual == expected.Value) return;

            ctx.ReportObject(name, "Тип данных разошёлся с ФОП",
                $"В «{def.File}» тип {def.DataType}, а в семействе хранится как {actual}. " +
                "Параметр заводили от другой версии стандарта.",
                Severity.Error);
        }

        private static bool IsShared(FamilyParameter p)
        {
            try { return p.IsShared; } catch { return false; }
        }

        /// <summary>
        /// Тип в ФОП и тип хранения — разные вещи: Text, MultilineText, URL — всё одно текст.
        /// Неизвестный тип хранения проверке не подлежит, а не числится ошибкой.
        /// </summary>
        private static StorageType? StorageOf(string dataType)
        {
            if (string.IsNullOrEmpty(dataType)) return null;
            // Example: " url " trims and upper-cases to URL, which maps to String.
            // "FamilyType:Doors" becomes "FAMILYTYPE:DOORS" and matches the prefix, so it maps to
            // ElementId. A type such as LENGTH falls to default and returns null.
            string t = dataType.Trim().ToUpperInvariant();
            if (t.StartsWith("FAMILYTYPE", StringComparison.Ordinal)) return StorageType.ElementId;
            switch (t)
            {
                case "TEXT":
                case "MULTILINETEXT":
                case "URL":
                    return StorageType.String;
                case "INTEGER":
                case "YESNO":
                    return StorageType.Integer;
                case "IMAGE":
                case "MATERIAL":
                    return StorageType.ElementId;
                default:
                    return null;
            }
        }
    }
}
