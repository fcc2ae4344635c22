using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Brasanix.Module.Lookup.Engine;

/// <summary>Что прочитано из семейства: его таблицы и одно замечание для автора.</summary>
public class LookupSnapshot
{
    public string FamilyName = "";
    public string Note;                                             // null — сказать нечего
    public List<LookupTable> Tables = new List<LookupTable>();
}

/// <summary>Итог записи таблиц в семейство.</summary>
public class ApplyResult
{
    public int    Written;
    public int    Removed;
    public bool   RolledBack;                                       // транзакция не зафиксирована — в семействе прежнее
    public List<TableFail> Failed = new List<TableFail>();         // таблицы, которые Revit не принял
    public List<string> Warnings = new List<string>();
    public string Summary = "";

    /// <summary>Есть о чём предупредить: откат, отказ или сомнительная запись.</summary>
    public bool Bad => RolledBack || Failed.Count > 0 || Warnings.Count > 0;
}

public class TableFail
{
    public string Name = "";
    public string Reason = "";
}

/// <summary>
/// Предупреждения снимаются с журнала; тексты ошибок собираются,
/// а сама транзакция при ошибках откатывается.
/// </summary>
public class HushFailures : IFailuresPreprocessor
{
    public List<string> Errors = new List<string>();

    public FailureProcessingResult PreprocessFailures(FailuresAccessor a)
    {
        bool unresolved = false;
        foreach (var m in a.GetFailureMessages())
        {
            if (m.GetSeverity() == FailureSeverity.Warning) { a.DeleteWarning(m); continue; }
            unresolved = true;
            // текст ошибки — для сообщения об откате
            try
            {
                var s = m.GetDescriptionText();
                if (!string.IsNullOrWhiteSpace(s) && !Errors.Contains(s)) Errors.Add(s);
            }
            catch { }
        }
        return unresolved ? FailureProcessingResult.ProceedWithRollBack
                          : FailureProcessingResult.Continue;
    }
}
