/*
 * Reports an open family whose saved file on disk is heavier than the configured megabyte
 * threshold, and adds the count of non-type elements for context. An unsaved family, with no path
 * or no file on disk, is only logged and produces no finding.
 */
using System.Globalization;
using System.IO;
using Autodesk.Revit.DB;
using Brasanix.Core;
using Brasanix.Module.FamilyAudit.Audit;

namespace Brasanix.Module.FamilyAudit.Checks
{
    /// <summary>
    /// Вес файла семейства против порога. Сам по себе вес неинформативен — решает что внутри:
    /// импортированный CAD и встроенные материалы смотрят соседние проверки.
    /// </summary>
    [BrasanixCheck("fam.file.oversize", "Вес файла выше порога",
        Scope = CheckScope.FamilyDocument,
        Severity = Severity.Warning,
        Group = "Файл",
        Description = "Файл семейства тяжелее заданного порога",
        Order = 170)]
    public class FileSizeCheck : IBrasanixCheck
    {
        public void Run(CheckContext ctx)
        {
            string path = ctx.Document.PathName;
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                ctx.Log("файла на диске нет — семейство не сохранено, судить о весе не о чем");
                return;
            }
            var info = new FileInfo(path);
            // Bytes become binary megabytes: 5,767,168 bytes / 1024 / 1024 = 5.5, shown as "5.5"
            // with the current culture's decimal separator.
            double mb = info.Length / 1024.0 / 1024.0;
            double limit = AuditSettings.Current.MaxFileSizeMb;
            // A file exactly at the threshold passes; only a strictly heavier file is reported.
            if (mb <= limit)
            {
                return;
            }
            int elements = new FilteredElementCollector(ctx.Document)
                .WhereElementIsNotElementType().GetElementCount();
            ctx.ReportObject(
                $"{mb.ToString("0.#", CultureInfo.CurrentCulture)} МБ при {elements} элементах",
                "Файл тяжелее порога " + limit.ToString("0.#", CultureInfo.CurrentCulture) + " МБ",
                "Вес почти всегда в импортированном CAD и неиспользуемых материалах — их ищут проверки рядом. Порог задаётся в настройках.");
        }
    }
}
