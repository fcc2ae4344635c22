/*
 * Acts as a Revit failures preprocessor. It deletes every warning, records the description text of
 * each failure that is not a warning, and asks Revit to roll the transaction back when such a
 * failure appears. Callers read Failed and Reason after the transaction. Reset must be called
 * before one instance is reused, because both values keep accumulating otherwise.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Brasanix.Module.TypeValues.Engine;

/// <summary>
/// Глушит предупреждения Revit. Ошибки запоминает и откатывает транзакцию без
/// диалога, а текст первой ошибки отдаёт через Reason.
/// </summary>
public sealed class SwallowFailures : IFailuresPreprocessor
{
    public bool Failed { get; private set; }
    /// <summary>
    /// Only the first recorded message is reported. A failure with blank text, or an exception,
    /// sets Failed but records nothing, so Reason can be empty while Failed is true.
    /// </summary>
    public string Reason { get { return _errors.Count > 0 ? _errors[0] : string.Empty; } }

    public void Reset()
    {
        Failed = false;
        _errors.Clear();
    }

    public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
    {
        try
        {
            bool hasError = false;
            foreach (FailureMessageAccessor f in accessor.GetFailureMessages())
            {
                if (f.GetSeverity() == FailureSeverity.Warning)
                {
                    accessor.DeleteWarning(f);
                    continue;
                }
                // Any severity other than Warning counts as a failure, even when its text is blank
                // and nothing is added to the list.
                hasError = true;
                string text = f.GetDescriptionText();
                if (!string.IsNullOrWhiteSpace(text)) _errors.Add(text);
            }
            // Continue lets the transaction commit once all warnings have been deleted.
            if (!hasError) return FailureProcessingResult.Continue;
            Failed = true;
            return FailureProcessingResult.ProceedWithRollBack;
        }
        catch (System.Exception)
        {
            // If reading or deleting the messages throws, the transaction is rolled back as well.
            Failed = true;
            return FailureProcessingResult.ProceedWithRollBack;
        }
    }

    /// <summary>
    /// Shared by PreprocessFailures and Reason; it grows across calls until Reset clears it.
    /// </summary>
    private readonly List<string> _errors = new List<string>();
}
