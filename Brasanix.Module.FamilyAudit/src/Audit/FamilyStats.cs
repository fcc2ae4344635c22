using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Brasanix.Core;

namespace Brasanix.Module.FamilyAudit.Audit;

/// <summary>
/// Паспорт семейства — одна таблица показателей, посчитанная в ФАЙЛЕ семейства (через его <c>Document</c>).
///
/// <para>
/// Показатели считаются независимо: одна ошибка в одном — не теряет остальные.
/// </para>
/// </summary>
public sealed class FamilyStats
{
    public string FamilyName { get; private set; } = "—";
    public string CategoryName { get; private set; } = "—";

    /// <summary>Семейство общее (shared) или загружается только вложенным.</summary>
    public bool IsShared { get; private set; }
    public string? Placement { get; private set; }
    public int Types { get; private set; }

    public int Parameters { get; private set; }
    /// <summary>Параметров из внешнего ФОП.</summary>
    public int SharedParameters { get; private set; }
    /// <summary>Параметров с формулой.</summary>
    public int Formulas { get; private set; }

    /// <summary>Всего вложенных семейств.</summary>
    public int Nested { get; private set; }
    public int NestedShared { get; private set; }
    /// <summary>Материалов всего / назначены геометрии, типам или подкатегориям.</summary>
    public int Materials { get; private set; }
    public int MaterialsUsed { get; private set; }
    public int Subcategories { get; private set; }
    public int ReferencePlanes { get; private set; }
    /// <summary>Геометрия и пр. — всё, что не определение типа.</summary>
    public int Elements { get; private set; }
    public int Warnings { get; private set; }
    public int CadImports { get; private set; }

    /// <summary>В какой версии сохранён файл (<c>BasicFileInfo.Format</c>) и совместим ли с текущей.</summary>
    public string? SavedInVersion { get; private set; }
    public bool SavedInCurrentVersion { get; private set; } = true;

    public bool Modified { get; private set; }
    public string? Path { get; private set; }

    /// <summary>Размер сохранённого файла в понятном виде; у несохранённого — «—».</summary>
    public string FileSizeText
    {
        get
        {
            // A negative size means the file was never saved or could not be found; this is the -1
            // default, because Collect only sets FileBytes after File.Exists succeeds.
            if (FileBytes < 0) return "—";
            double mb = FileBytes / 1024.0 / 1024.0;
            // Files under 1 MB are shown in whole KB with a floor of 1, so 300 bytes reads "1 КБ"
            // instead of "0 КБ"; 2,621,440 bytes reads "2.5 МБ" in the current culture's format.
            return mb < 1
                ? Math.Max(1, FileBytes / 1024) + " КБ"
                : mb.ToString("0.#", System.Globalization.CultureInfo.CurrentCulture) + " МБ";
        }
    }
    /// <summary>Размер файла в мегабайтах.</summary>
    public double FileSizeMb => FileBytes >= 0 ? FileBytes / 1024.0 / 1024.0 : 0;
    /// <summary>
    /// Stays at -1 until the file is found on disk, so 0 means an empty file and not a missing one.
    /// </summary>
    public long FileBytes { get; private set; } = -1;

    /// <summary>
    /// Returns placeholder values for a null or non-family document instead of throwing; each block
    /// below is wrapped separately so a failure only leaves its own fields at their defaults.
    /// </summary>
    public static FamilyStats Collect(Document doc)
    {
        var s = new FamilyStats();
        if (doc == null || !doc.IsFamilyDocument) return s;

        Try(() =>
        {
            var family = doc.OwnerFamily;
            s.FamilyName = RevitHelpers.SafeName(family);
            // Falls back to the document title when the family name comes back empty.
            if (string.IsNullOrEmpty(s.FamilyName)) s.FamilyName = RevitHelpers.SafeTitle(doc);
            s.CategoryName = family?.FamilyCategory?.Name ?? "—";
            var isShared = family?.get_Parameter(BuiltInParameter.FAMILY_SHARED);
            s.IsShared = isShared is not null && isShared.AsInteger() == 1;
            s.Placement = PlacementText(family);
            s.Subcategories = family?.FamilyCategory?.SubCategories?.Size ?? 0;
        });

        Try(() =>
        {
            var fm = doc.FamilyManager;
            var pars = fm.GetParameters();
            s.Parameters = pars.Count;
            s.SharedParameters = pars.Count(p => p.IsShared);
            s.Formulas = pars.Count(p => !string.IsNullOrEmpty(p.Formula));
            // Types with an empty or blank name are left out of the count.
            s.Types = fm.Types.Cast<FamilyType>().Count(t => !string.IsNullOrWhiteSpace(t.Name));
        });

        Try(() =>
        {
            // Inside a family document, the Family elements it holds are the loaded nested
            // families, so their count is the nesting count.
            var nested = new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>().ToList();
            s.Nested = nested.Count;
            s.NestedShared = nested.Count(f =>
            {
                var sp = f.get_Parameter(BuiltInParameter.FAMILY_SHARED);
                return sp is not null && sp.AsInteger() == 1;
            });
        });

        Try(() =>
        {
            var all = new FilteredElementCollector(doc).OfClass(typeof(Material)).ToElementIds().ToList();
            s.Materials = all.Count;
            // Учитываем и назначенные геометрии, и те, что стоят в типах и подкатегориях.
            var used = UsedMaterialIds(doc);
            // Compares raw id values, because UsedMaterialIds returns longs rather than
            // ElementIds.
            s.MaterialsUsed = all.Count(id => used.Contains(RevitHelpers.IdValue(id)));
        });

        Try(() => s.ReferencePlanes = new FilteredElementCollector(doc).OfClass(typeof(ReferencePlane)).GetElementCount());
        Try(() => s.Elements = new FilteredElementCollector(doc).WhereElementIsNotElementType().GetElementCount());
        Try(() => s.Warnings = doc.GetWarnings().Count);
        Try(() => s.CadImports = new FilteredElementCollector(doc).OfClass(typeof(ImportInstance)).GetElementCount());
        Try(() =>
        {
            s.Modified = doc.IsModified;
            s.Path = doc.PathName;
            // An unsaved or moved file keeps FileBytes at -1 and SavedInCurrentVersion at true,
            // and the file metadata is not read.
            if (string.IsNullOrEmpty(s.Path) || !System.IO.File.Exists(s.Path)) return;
            s.FileBytes = new System.IO.FileInfo(s.Path).Length;
            // Версия файла (без загрузки — BasicFileInfo).
            using var info = BasicFileInfo.Extract(s.Path);
            s.SavedInVersion = info.Format;
            s.SavedInCurrentVersion = info.IsSavedInCurrentVersion;
        });

        return s;
    }

    /// <summary>
    /// Все материалы, реально используемые семейством: назначенные в свойствах, побывавшие на геометрии,
    /// перечисленные в параметрах типов и лежащие в подкатегориях категории.
    /// </summary>
    public static HashSet<long> UsedMaterialIds(Document doc)
    {
        var used = new HashSet<long>();

        // Геометрия семейства и её свойства.
        try
        {
            // Each element is tried separately, so one element that throws does not stop the scan
            // of the rest.
            foreach (var e in new FilteredElementCollector(doc).WhereElementIsNotElementType())
                try
                {
                    var own = e.get_Parameter(BuiltInParameter.MATERIAL_ID_PARAM)?.AsElementId();
                    if (own != null && own != ElementId.InvalidElementId && RevitHelpers.IdValue(own) > 0) used.Add(RevitHelpers.IdValue(own));
                    // Both calls are needed, because GetMaterialIds(true) returns paint materials
                    // and GetMaterialIds(false) returns the element's own materials.
                    foreach (ElementId id in e.GetMaterialIds(true)) if (RevitHelpers.IdValue(id) > 0) used.Add(RevitHelpers.IdValue(id));
                    foreach (ElementId id in e.GetMaterialIds(false)) if (RevitHelpers.IdValue(id) > 0) used.Add(RevitHelpers.IdValue(id));
                }
                catch { /* элемент без материалов — obычная история */ }
        }
        catch (Exception ex) { BrasanixLog.Write("audit: обход материалов геометрии: " + ex.Message); }

        // Материалы в параметрах типов.
        try
        {
            var fm = doc.FamilyManager;
            // Every ElementId parameter is checked, not only those of material type; ids that are
            // not materials add nothing, since the caller only counts ids found among Material
            // elements.
            List<FamilyParameter> materials = fm.GetParameters().Where(p => p.StorageType == StorageType.ElementId).ToList();
            if (materials.Count > 0)
                foreach (FamilyType t in fm.Types.Cast<FamilyType>())
                    foreach (var p in materials)
                        try
                        {
                            ElementId v = t.AsElementId(p);
                            if (v != null && v != ElementId.InvalidElementId && RevitHelpers.IdValue(v) > 0) used.Add(RevitHelpers.IdValue(v));
                        }
                        catch { /* в тип параметр не попал — сам объявляется, значения может не быть */ }
        }
        catch (Exception ex) { BrasanixLog.Write("audit: обход материалов в типах: " + ex.Message); }

        // Материалы подкатегорий и самой категории-владельца.
        try
        {
            var cat = doc.OwnerFamily?.FamilyCategory;
            if (cat?.SubCategories != null)
            {
                // Only positive ids are kept, so an unset or invalid id never counts as used.
                foreach (Category? sub in cat.SubCategories) if (sub?.Material?.Id is { } m && RevitHelpers.IdValue(m) > 0) used.Add(RevitHelpers.IdValue(m));
                ElementId? own = cat.Material?.Id;
                if (own != null && RevitHelpers.IdValue(own) > 0) used.Add(RevitHelpers.IdValue(own));
            }
        }
        catch (Exception ex) { BrasanixLog.Write("audit: обход материалов подкатегорий: " + ex.Message); }

        return used;
    }

    private static string? PlacementText(Family? f)
    {
        try
        {
            // Placement types not listed here give null, and so does a null family.
            return f?.FamilyPlacementType switch
            {
                FamilyPlacementType.OneLevelBased => "по уровню",
                FamilyPlacementType.TwoLevelsBased => "по двум уровням",
                FamilyPlacementType.WorkPlaneBased => "на рабочей плоскости",
                FamilyPlacementType.ViewBased => "на виде",
                FamilyPlacementType.CurveBased => "по линии",
                FamilyPlacementType.CurveBasedDetail => "по линии, узел",
                FamilyPlacementType.CurveDrivenStructural => "по линии, несущее",
                FamilyPlacementType.Adaptive => "адаптивное",
                FamilyPlacementType.OneLevelBasedHosted => "на основе",
                _ => null,
            };
        }
        catch { return null; }
    }

    /// <summary>Один показатель не должен отменять весь паспорт — только записать в журнал.</summary>
    private static void Try(Action action)
    {
        try { action(); } catch (Exception ex) { BrasanixLog.Write("audit: показатель паспорта не посчитался: " + ex.Message); }
    }
}
