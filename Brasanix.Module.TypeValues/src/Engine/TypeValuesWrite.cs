/*
 * Writes a plan of type additions, deletions and value edits into a family document, with one
 * transaction per plan item inside one transaction group that is assimilated at the end. Apply
 * walks the plan in order. For each item, One opens a transaction, routes the item to Delete,
 * Create or Edit, and tallies what was written or rejected. Values go through Put, then Set, then
 * Choice. Rejections are keyed by type and parameter in WriteResult.Rejects. The type that was
 * current before the run is captured first and made current again after the loop, because every
 * step switches FamilyManager.CurrentType.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Brasanix.Core;

namespace Brasanix.Module.TypeValues.Engine;

// Запись значений типоразмеров в семейство. Каждый типоразмер в своей транзакции, внутри группы: один ответ
// в журнале, а непринятое на конкретном типоразмере лишь помечается там, где пришло, и уходит в сверку.
public static class TypeValuesWrite
{
    public static WriteResult Apply(Document doc, List<TypeParam> parameters, List<WriteItem> plan, IWriteProgress progress)
    {
        var result = new WriteResult();
        if (doc is null || !doc.IsFamilyDocument || plan is null || plan.Count == 0) return result;
        var fm = doc.FamilyManager;
        if (fm is null) return result;
        // Parameters with the same name collapse to the first one, matched case-sensitively. A
        // null list leaves the map empty, so every value change is then rejected in Put.
        var byName = (parameters ?? new List<TypeParam>())
            .GroupBy(p => p.Name, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        var current = CurrentName(fm);
        var swallow = new SwallowFailures();
        using var group = new TransactionGroup(doc, "Brasanix: значения типов");
        try
        {
            if (group.Start() != TransactionStatus.Started)
            {
                BrasanixLog.Write("значения типов: группа транзакций не открылась");
                return result;
            }
            // Cancellation is checked before each item, so an item already started always
            // finishes. Done counts the items processed, not the items that succeeded.
            for (int i = 0; i < plan.Count; i++)
            {
                if (progress is not null && progress.IsCanceled) { result.Canceled = true; break; }
                var item = plan[i];
                progress?.Step(item.Name, i, plan.Count);
                One(doc, fm, byName, item, swallow, result);
                result.Done = i + 1;
            }
            // Restore still runs after a cancel, and its transaction joins the group before
            // assimilation.
            Restore(doc, fm, current);
            group.Assimilate();
        }
        catch (Exception ex)
        {
            BrasanixLog.Write($"значения типов: запись сорвалась — {ex}");
        }
        BrasanixLog.Write($"значения типов: записано {result.Written}, не принято {result.Rejected}"
                       + (result.Canceled ? ", прервано" : string.Empty));
        return result;
    }

    /// <summary>
    /// The preprocessor is reset for each item, so a failure on one type does not mark the next.
    /// Reasons collects per-parameter rejections that did not abort the transaction.
    /// </summary>
    private static void One(Document doc, FamilyManager fm, Dictionary<string, TypeParam> byName, WriteItem item,
        SwallowFailures swallow, WriteResult result)
    {
        swallow.Reset();
        var reasons = new Dictionary<string, string>(StringComparer.Ordinal);
        int wrote = 0;
        using var tx = new Transaction(doc, Title(item));
        try
        {
            if (tx.Start() != TransactionStatus.Started) return;
            var options = tx.GetFailureHandlingOptions();
            options.SetFailuresPreprocessor(swallow);
            // Failures are cleared after a rollback, so they are reported only through
            // swallow.Reason.
            options.SetClearAfterRollback(true);
            tx.SetFailureHandlingOptions(options);
            switch (item.Kind)
            {
                case WriteKind.Delete: wrote = Delete(fm, item); break;
                case WriteKind.New: wrote = Create(doc, fm, byName, item, reasons); break;
                default: wrote = Edit(doc, fm, byName, item, reasons); break;
            }
            // A commit that Revit rolled back, or one where the preprocessor saw a failure,
            // discards the whole item. Every change in it is then refused, even ones that had no
            // reason recorded.
            if (tx.Commit() != TransactionStatus.Committed || swallow.Failed)
            {
                var why = swallow.Reason.Length > 0 ? swallow.Reason : "Revit откатил запись этого типоразмера";
                Refuse(item, result, why);
                return;
            }
        }
        catch (Exception ex)
        {
            try { if (tx.HasStarted()) tx.RollBack(); } catch { }
            BrasanixLog.Write($"значения типов: «{item.Name}» не записался — {ex.Message}");
            Refuse(item, result, ex.Message);
            return;
        }
        // Wrote is the count of attempted units. For example, an Edit with 3 changes and 1 reason
        // adds 2 written and 1 rejected. Create returns 1 however many values it sets, so 2
        // failing values give max(0, 1 − 2) = 0 written and 2 rejected.
        result.Written += Math.Max(0, wrote - reasons.Count);
        result.Rejected += reasons.Count;
        foreach (var r in reasons) result.Rejects[WriteResult.Key(item.Name, r.Key)] = r.Value;
    }

    private static void Refuse(WriteItem item, WriteResult result, string reason)
    {
        // A Delete or New item is refused as a whole under an empty parameter key. An Edit item is
        // refused per change, so an Edit with no changes records nothing.
        if (item.Kind != WriteKind.Edit)
        {
            result.Rejected++;
            result.Rejects[WriteResult.Key(item.Name, string.Empty)] = reason;
            return;
        }
        foreach (var c in item.Changes)
        {
            result.Rejected++;
            result.Rejects[WriteResult.Key(item.Name, c.Param)] = reason;
        }
    }

    // Тип ищем только по имени, без подмены текущим: иначе неизвестный или уже удалённый тип
    // перезаписывался или удалялся бы вместо него. Пустое имя — тип без имени, он ищется перебором.
    private static FamilyType FindType(FamilyManager fm, string name)
    {
        if (!string.IsNullOrEmpty(name)) return BrasanixFamilyRead.TypeByName(fm, name);
        try { return fm.Types.Cast<FamilyType>().FirstOrDefault(t => string.IsNullOrEmpty(t.Name)); }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// A type that is already gone counts as nothing, neither written nor rejected. Deleting
    /// requires making the type current first.
    /// </summary>
    private static int Delete(FamilyManager fm, WriteItem item)
    {
        var type = FindType(fm, item.SavedName);
        if (type is null) return 0;
        fm.CurrentType = type;
        fm.DeleteCurrentType();
        return 1;
    }

    private static int Create(Document doc, FamilyManager fm, Dictionary<string, TypeParam> byName,
        WriteItem item, Dictionary<string, string> reasons)
    {
        // If the source is not found, the new type is created from whichever type is current at
        // that moment.
        var source = BrasanixFamilyRead.TypeByName(fm, item.Source);
        if (source is not null) fm.CurrentType = source;
        fm.NewType(item.Name);
        foreach (var c in item.Changes) Put(doc, fm, byName, c, reasons);
        return 1;
    }

    private static int Edit(Document doc, FamilyManager fm, Dictionary<string, TypeParam> byName,
        WriteItem item, Dictionary<string, string> reasons)
    {
        var type = FindType(fm, item.SavedName);
        // The type is missing, so every change is rejected and the count matches the reasons. The
        // result is then 0 written.
        if (type is null)
        {
            foreach (var c in item.Changes) reasons[c.Param] = "Типоразмера уже нет в семействе";
            return item.Changes.Count;
        }
        fm.CurrentType = type;
        foreach (var c in item.Changes)
        {
            // A rename changes the current type in place, so later changes in the same item still
            // apply to it.
            if (c.Rename)
            {
                try { fm.RenameCurrentType(c.Now); }
                catch (Exception ex) { reasons[c.Param] = ReasonOf(ex); }
                continue;
            }
            Put(doc, fm, byName, c, reasons);
        }
        return item.Changes.Count;
    }

    private static void Put(Document doc, FamilyManager fm, Dictionary<string, TypeParam> byName,
        WriteChange change, Dictionary<string, string> reasons)
    {
        // Both the snapshot map and the live family must know the parameter. The snapshot supplies
        // the kind and unit factor; the live lookup supplies the handle.
        if (!byName.TryGetValue(change.Param, out var info)) { reasons[change.Param] = "Параметра больше нет в семействе"; return; }
        var parameter = BrasanixFamilyRead.Find(fm, change.Param);
        if (parameter is null) { reasons[change.Param] = "Параметра больше нет в семействе"; return; }
        try { Set(doc, fm, parameter, info, change.Now); }
        catch (Exception ex) { reasons[change.Param] = ReasonOf(ex); }
    }

    private static void Set(Document doc, FamilyManager fm, FamilyParameter parameter, TypeParam info, string text)
    {
        switch (info.Kind)
        {
            case BrasanixParamKind.Length:
            case BrasanixParamKind.Angle:
            case BrasanixParamKind.Area:
            case BrasanixParamKind.Volume:
            case BrasanixParamKind.Number:
                // The parsed number is in display units. ToInternal converts it to Revit internal
                // units. For example, 1500 with a factor of 1/304.8 is stored as about 4.92.
                var v = TypeNumber.Parse(text)
                    ?? throw new InvalidOperationException("Значение не число");
                fm.Set(parameter, v * info.ToInternal);
                break;
            case BrasanixParamKind.Integer:
                var n = TypeNumber.Parse(text)
                    ?? throw new InvalidOperationException("Значение не целое число");
                // Math.Round rounds halves to even by default, so 2.5 becomes 2 and 3.5 becomes 4.
                fm.Set(parameter, (int)Math.Round(n));
                break;
            case BrasanixParamKind.YesNo:
                var flag = TypeNumber.ParseFlag(text)
                    ?? throw new InvalidOperationException("Значение не «Да» и не «Нет»");
                // Yes/No parameters are stored as integers: 1 for yes and 0 for no.
                fm.Set(parameter, flag ? 1 : 0);
                break;
            case BrasanixParamKind.Text:
                // A null value is written as an empty string.
                fm.Set(parameter, text ?? string.Empty);
                break;
            default:
                // Any other kind is treated as an element reference, resolved by name.
                fm.Set(parameter, Choice(doc, text));
                break;
        }
    }

    // Выбор пишется элементом документа по имени: сначала среди типов элементов, затем среди материалов.
    // Пустое или «(нет)» снимает выбор.
    private static ElementId Choice(Document doc, string text)
    {
        var name = (text ?? string.Empty).Trim();
        if (name.Length == 0 || string.Equals(name, "(нет)", StringComparison.Ordinal)) return ElementId.InvalidElementId;
        // The first element type with a matching name wins. A material is looked up only when no
        // element type has that name.
        var element = new FilteredElementCollector(doc).WhereElementIsElementType()
                          .FirstOrDefault(e => string.Equals(e.Name, name, StringComparison.Ordinal))
                      ?? new FilteredElementCollector(doc).OfClass(typeof(Material))
                          .FirstOrDefault(e => string.Equals(e.Name, name, StringComparison.Ordinal));
        if (element is null) throw new InvalidOperationException($"В документе нет «{name}»");
        return element.Id;
    }

    private static void Restore(Document doc, FamilyManager fm, string name)
    {
        // Restore does nothing when no type was current at the start, when that type is already
        // current again, or when it was deleted or renamed during the run.
        if (string.IsNullOrEmpty(name)) return;
        if (string.Equals(CurrentName(fm), name, StringComparison.Ordinal)) return;
        var type = BrasanixFamilyRead.TypeByName(fm, name);
        if (type is null) return;
        using var tx = new Transaction(doc, "Brasanix: вернуть текущий типоразмер");
        try { if (tx.Start() != TransactionStatus.Started) return; fm.CurrentType = type; tx.Commit(); }
        catch (Exception ex)
        {
            try { if (tx.HasStarted()) tx.RollBack(); } catch { }
            BrasanixLog.Write($"значения типов: текущий типоразмер не вернулся — {ex.Message}");
        }
    }

    private static string CurrentName(FamilyManager fm)
    {
        try { return fm.CurrentType?.Name ?? string.Empty; }
        catch (Exception) { return string.Empty; }
    }

    private static string Title(WriteItem item) => item.Kind switch
    {
        WriteKind.Delete => $"Brasanix: удалить типоразмер {(item.Name.Length > 0 ? item.Name : "без имени")}",
        WriteKind.New => $"Brasanix: типоразмер {(item.Name.Length > 0 ? item.Name : "без имени")}",
        _ => $"Brasanix: значения типоразмера {(item.Name.Length > 0 ? item.Name : "без имени")}"
    };

    /// <summary>
    /// Only the first line of the exception message is kept. An empty message falls back to a fixed
    /// text.
    /// </summary>
    private static string ReasonOf(Exception ex)
    {
        var text = (ex?.Message ?? string.Empty).Trim();
        int cut = text.IndexOf('\n');
        if (cut > 0) text = text[..cut].Trim();
        return text.Length > 0 ? text : "Revit не принял значение";
    }
}

/// <summary>
/// Implemented by the caller. Step is called before each item with its zero-based index and the
/// plan length.
/// </summary>
public interface IWriteProgress
{
    bool IsCanceled { get; }
    void Step(string typeName, int done, int total);
}

public enum ValueChip
{
    Dimension = 0,
    Text = 1,
    YesNo = 2,
    Choice = 3,
    All = 4,
}

/// <summary>
/// Any kind other than Delete or New is handled as an edit in One and in Title.
/// </summary>
public enum WriteKind
{
    Delete = 0,
    Edit = 1,
    New = 2,
}
