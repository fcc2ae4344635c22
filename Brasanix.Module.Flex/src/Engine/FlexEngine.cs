/*
 * Holds the core write path and its helpers. Commit wraps one change in a transaction, records
 * elapsed time, and compares GenericForm visibility before and after. With honor set, a
 * SwallowFailures preprocessor deletes warnings and turns any error into a rollback with a reason.
 * TypeRun uses Commit to switch to every family type in TypeOrder order, all inside a group that
 * is rolled back at the end, and collects the switches that broke. Brief shortens exception text
 * for the status line.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.Revit.DB;
using Brasanix.Core;

namespace Brasanix.Module.Flex.Engine
{
    /// <summary>
    /// Used by Commit only when honor is set, with a fresh instance for each transaction.
    /// </summary>
    public sealed class SwallowFailures : IFailuresPreprocessor
    {
        private readonly System.Collections.Generic.List<string> _errors = new System.Collections.Generic.List<string>();

        public bool Failed { get; private set; }

        /// <summary>
        /// Only the first recorded error text becomes the reason; later ones are kept but not
        /// shown.
        /// </summary>
        public string Reason => _errors.Count > 0 ? _errors[0] : string.Empty;

        /// <summary>
        /// Failed and the error list persist across PreprocessFailures calls until this clears
        /// them.
        /// </summary>
        public void Reset()
        {
            Failed = false;
            _errors.Clear();
        }

        public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
        {
            try
            {
                bool error = false;
                foreach (FailureMessageAccessor failure in accessor.GetFailureMessages())
                {
                    // Warnings are deleted so they never stop the commit or raise a dialog.
                    if (failure.GetSeverity() == FailureSeverity.Warning)
                    {
                        accessor.DeleteWarning(failure);
                        continue;
                    }

                    error = true;
                    string text = failure.GetDescriptionText();
                    // An error without description text still marks the commit as failed; it just
                    // adds no reason.
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        _errors.Add(text);
                    }
                }

                if (!error)
                {
                    return FailureProcessingResult.Continue;
                }

                Failed = true;
                // A single error of any severity above warning rolls back the whole transaction.
                return FailureProcessingResult.ProceedWithRollBack;
            }
            catch (Exception)
            {
                // If reading the failures throws, the write is treated as broken rather than
                // allowed through.
                Failed = true;
                return FailureProcessingResult.ProceedWithRollBack;
            }
        }
    }

    /// <summary>
    /// Digit runs by value, everything else ordinally — the order a value list should have,
    /// never the one the document set it in.
    /// </summary>
    public sealed class TypeOrder : System.Collections.Generic.IComparer<string>
    {
        public static readonly TypeOrder Instance = new TypeOrder();

        public int Compare(string a, string b)
        {
            // Covers two nulls and the same instance; a null otherwise sorts before any string.
            if (ReferenceEquals(a, b))
            {
                return 0;
            }

            if (a == null)
            {
                return -1;
            }

            if (b == null)
            {
                return 1;
            }

            int i = 0;
            int j = 0;
            while (i < a.Length && j < b.Length)
            {
                // Two digit runs compare by numeric value without parsing, so no run is too long
                // for it: leading zeros are trimmed, then the longer run is the larger number.
                // Comparing 10 with 9 gives lengths 2 against 1, so 9 comes first.
                if (IsDigit(a[i]) && IsDigit(b[j]))
                {
                    string left = Run(a, ref i, true).TrimStart('0');
                    string right = Run(b, ref j, true).TrimStart('0');
                    if (left.Length != right.Length)
                    {
                        return left.Length.CompareTo(right.Length);
                    }

                    int byDigits = string.CompareOrdinal(left, right);
                    if (byDigits != 0)
                    {
                        return byDigits;
                    }
                }
                else
                {
                    // If only one side is at a digit, its non-digit run is empty and sorts before
                    // the other's letters, which puts digits ahead of letters. Both indices still
                    // advance or the loop ends, so it always terminates.
                    string head = Run(a, ref i, false);
                    string tail = Run(b, ref j, false);
                    // Letter runs ignore case under the current culture.
                    int byLetters = string.Compare(head, tail, StringComparison.CurrentCultureIgnoreCase);
                    if (byLetters != 0)
                    {
                        return byLetters;
                    }
                }
            }

            // When the loop ends on equal runs, the string with fewer characters left sorts first,
            // so A1 comes before A1B. If everything still ties, ordinal order decides, which puts
            // 007 before 7 and A before a, so the order stays total.
            int shorter = (a.Length - i).CompareTo(b.Length - j);
            return shorter != 0 ? shorter : string.CompareOrdinal(a, b);
        }

        private static bool IsDigit(char c) => c >= '0' && c <= '9';

        /// <summary>
        /// Advances the index past a run of digits or non-digits and returns that run.
        /// </summary>
        private static string Run(string s, ref int at, bool digits)
        {
            int start = at;
            while (at < s.Length && IsDigit(s[at]) == digits)
            {
                at++;
            }

            return s.Substring(start, at - start);
        }
    }
    public sealed class TypeFault
    {
        public string Type = string.Empty;
        public string Reason = string.Empty;
    }

    public sealed class TypeRunResult
    {
        public int Total;
        public long Milliseconds;
        public bool Canceled;
        public System.Collections.Generic.List<TypeFault> Broken = new System.Collections.Generic.List<TypeFault>();
    }

    /// <summary>Итог одной записи: сломалась ли геометрия, почему, за сколько и что стало с формами.</summary>
    public sealed class FlexOutcome
    {
        /// <summary>
        /// A refused start, a rolled-back commit, an error flagged by the preprocessor, or an
        /// exception from the change all set this.
        /// </summary>
        public bool Broken;
        public string Reason = string.Empty;
        public long Milliseconds;
        /// <summary>
        /// Forms whose visibility flipped across the commit; left at zero when the write broke.
        /// </summary>
        public int VisibilityChanges;
    }

    /// <summary>
    /// Одна запись панели в документ: своя транзакция, замер перестроения и счёт форм, сменивших видимость.
    /// </summary>
    public static class FlexEngine
    {
        /// <summary>
        /// Runs the change in its own transaction; the commit rebuilds the family. With honor set the
        /// write is held to the probe's own check: warnings are swallowed and any error rolls the
        /// write back and comes out as Broken with its reason. Without it the host's own failure
        /// handling decides.
        /// </summary>
        public static FlexOutcome Commit(Document doc, string title, Action change, bool honor)
        {
            FlexOutcome outcome = new FlexOutcome();
            // Visibility is read before the transaction starts so it can be compared after
            // regeneration.
            Dictionary<ElementId, bool> before = Forms(doc);
            SwallowFailures swallow = new SwallowFailures();
            Stopwatch watch = Stopwatch.StartNew();
            using (Transaction tx = new Transaction(doc, title))
            {
                try
                {
                    // A transaction that will not start is reported as broken and never runs the
                    // change.
                    if (tx.Start() != TransactionStatus.Started)
                    {
                        outcome.Broken = true;
                        outcome.Reason = "Revit не дал начать запись";
                        return outcome;
                    }

                    if (honor)
                    {
                        FailureHandlingOptions options = tx.GetFailureHandlingOptions();
                        options.SetFailuresPreprocessor(swallow);
                        // A refused write leaves nothing pending for the next one.
                        options.SetClearAfterRollback(true);
                        tx.SetFailureHandlingOptions(options);
                    }

                    change();
                    // The commit may report Committed while the preprocessor has recorded an error,
                    // so both are checked.
                    if (tx.Commit() != TransactionStatus.Committed || swallow.Failed)
                    {
                        outcome.Broken = true;
                        outcome.Reason = swallow.Reason.Length > 0 ? swallow.Reason : "Revit откатил запись";
                    }
                }
                catch (Exception error)
                {
                    try
                    {
                        if (tx.HasStarted())
                        {
                            // Rolls back only a transaction that actually started, and ignores
                            // errors from the rollback itself, so the original exception's message
                            // is the one reported.
                            tx.RollBack();
                        }
                    }
                    catch (Exception)
                    {
                    }

                    outcome.Broken = true;
                    outcome.Reason = Brief(error.Message);
                }
            }

            watch.Stop();
            // The elapsed time covers the change and the commit's regeneration, whether or not the
            // write held.
            outcome.Milliseconds = watch.ElapsedMilliseconds;
            if (!outcome.Broken)
            {
                outcome.VisibilityChanges = Changed(before, Forms(doc));
            }

            return outcome;
        }

        /// <summary>Первая строка сообщения, не длиннее строки статуса.</summary>
        public static string Brief(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return "причина не названа";
            }

            // Leading whitespace, newlines included, is trimmed first, so the first line break is
            // never at position 0.
            string line = message.Trim();
            int cut = line.IndexOfAny(new[] { '\r', '\n' });
            if (cut > 0)
            {
                line = line.Substring(0, cut).TrimEnd();
            }

            // A 160-character line is kept as is; a longer one is cut to 159 characters plus an
            // ellipsis, so the result is never longer than 160.
            return line.Length <= 160 ? line : line.Substring(0, 159).TrimEnd() + "…";
        }

        /// <summary>Видимость каждой формы семейства; форма, что не читается, не учитывается.</summary>
        private static Dictionary<ElementId, bool> Forms(Document doc)
        {
            Dictionary<ElementId, bool> visible = new Dictionary<ElementId, bool>();
            try
            {
                // If the collector itself throws, whatever was gathered so far is returned,
                // possibly nothing.
                foreach (GenericForm form in new FilteredElementCollector(doc).OfClass(typeof(GenericForm)).Cast<GenericForm>())
                {
                    try
                    {
                        visible[form.Id] = form.Visible;
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            {
            }

            return visible;
        }

        /// <summary>Only forms present before and after count; new or deleted ones do not.</summary>
        private static int Changed(Dictionary<ElementId, bool> before, Dictionary<ElementId, bool> after)
        {
            int n = 0;
            foreach (KeyValuePair<ElementId, bool> pair in after)
            {
                bool was;
                // An id must be present in both maps and differ in value to count.
                if (before.TryGetValue(pair.Key, out was) && was != pair.Value)
                {
                    n++;
                }
            }

            return n;
        }
    }

    /// <summary>
    /// Every type switched to in turn, each switch judged like a probe. The whole run lives in one
    /// group that is always rolled back, so the document and its current type stay as they were.
    /// </summary>
    public static class TypeRun
    {
        public static TypeRunResult Run(Document doc, Action<string, int, int> step, Func<bool> canceled)
        {
            TypeRunResult result = new TypeRunResult();
            // A null or non-family document leaves the result empty, with Total at zero.
            FamilyManager fm = doc != null && doc.IsFamilyDocument ? doc.FamilyManager : null;
            if (fm == null)
            {
                return result;
            }

            // Nameless types are left out, as in the browser, and the order is the browser's.
            List<FamilyType> types = BrasanixFamilyRead.Types(fm)
                .OrderBy(t => t.Name, TypeOrder.Instance)
                .ToList();
            // Total counts every type found, even when the run is later canceled.
            result.Total = types.Count;
            if (types.Count == 0)
            {
                return result;
            }

            Stopwatch watch = Stopwatch.StartNew();
            using (TransactionGroup group = new TransactionGroup(doc, "Флекс: прогон типоразмеров"))
            {
                // If the group will not start, nothing is switched and Milliseconds stays zero.
                if (group.Start() != TransactionStatus.Started)
                {
                    return result;
                }

                try
                {
                    for (int i = 0; i < types.Count; i++)
                    {
                        // Cancellation is checked before each switch, so the switch already in
                        // progress always finishes.
                        if (canceled != null && canceled())
                        {
                            result.Canceled = true;
                            break;
                        }

                        FamilyType type = types[i];
                        step?.Invoke(type.Name, i, types.Count);
                        // Each switch is its own honored commit inside the group; a switch that
                        // breaks is rolled back alone, and the next one starts from the type that
                        // was current after the last switch that held.
                        FlexOutcome outcome = FlexEngine.Commit(doc, "Флекс: типоразмер " + type.Name, () => fm.CurrentType = type, honor: true);
                        if (outcome.Broken)
                        {
                            result.Broken.Add(new TypeFault { Type = type.Name, Reason = outcome.Reason });
                        }
                    }
                }
                finally
                {
                    try
                    {
                        // The rollback also brings back the type that was current before the run.
                        group.RollBack();
                    }
                    catch (Exception error)
                    {
                        BrasanixLog.Write("flex: откат прогона типоразмеров не удался — " + error.Message);
                    }
                }
            }

            watch.Stop();
            // This time includes the group rollback in the finally block.
            result.Milliseconds = watch.ElapsedMilliseconds;
            return result;
        }

        public static string Report(TypeRunResult run)
        {
            if (run == null || run.Total == 0)
            {
                return "Типоразмеров в семействе нет.";
            }

            // Faults with an empty reason are listed by type name only.
            string tail = run.Broken.Count == 0
                ? "Все " + run.Total + " перестраиваются — за " + run.Milliseconds + " мс."
                : "Не перестраиваются: " + string.Join("; ", run.Broken.Select(b => b.Reason.Length > 0 ? b.Type + " — " + b.Reason : b.Type))
                  + ". Сломанные отмечены в списке типоразмеров.";
            return run.Canceled ? tail + " Прогон прерван." : tail;
        }
    }
}
