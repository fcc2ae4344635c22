using System;
using Autodesk.Revit.DB;
using Brasanix.Core;

namespace Brasanix.Module.Flex.Engine
{
    public sealed class SwallowFailures : IFailuresPreprocessor
    {
        /// <summary>
        /// Collects one description per error; warnings never reach the list.
        /// </summary>
        private readonly System.Collections.Generic.List<string> _errors = new System.Collections.Generic.List<string>();

        /// <summary>
        /// Keeps its state between commits; call Reset before reusing this object.
        /// </summary>
        public bool Failed { get; private set; }

        /// <summary>
        /// Only the first error text is reported.
        /// </summary>
        public string Reason => _errors.Count > 0 ? _errors[0] : string.Empty;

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
                    if (failure.GetSeverity() == FailureSeverity.Warning)
                    {
                        // Warnings are deleted so they never pop up during a probe and never count
                        // as a break.
                        accessor.DeleteWarning(failure);
                        continue;
                    }

                    error = true;
                    string text = failure.GetDescriptionText();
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
                // Any error rolls the transaction back, so a breaking value leaves nothing in the
                // document.
                return FailureProcessingResult.ProceedWithRollBack;
            }
            catch (Exception)
            {
                // If failures cannot be read, this is still treated as a break and the transaction
                // rolls back.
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
            if (ReferenceEquals(a, b))
            {
                return 0;
            }

            // A null sorts before any string.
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
                if (IsDigit(a[i]) && IsDigit(b[j]))
                {
                    // Leading zeros are dropped, so "007" and "7" compare as equal; the final
                    // ordinal compare still orders them.
                    string left = Run(a, ref i, true).TrimStart('0');
                    string right = Run(b, ref j, true).TrimStart('0');
                    if (left.Length != right.Length)
                    {
                        // Once leading zeros are stripped, more digits means a bigger number, and
                        // no size limit applies. For example, "10" comes after "9".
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
                    string head = Run(a, ref i, false);
                    string tail = Run(b, ref j, false);
                    // Text runs compare by current culture, ignoring case.
                    int byLetters = string.Compare(head, tail, StringComparison.CurrentCultureIgnoreCase);
                    if (byLetters != 0)
                    {
                        return byLetters;
                    }
                }
            }

            // When one name is a prefix run of the other, the one with fewer characters left sorts
            // first. Full ties fall back to ordinal order, so the result is never 0 for different
            // strings.
            int shorter = (a.Length - i).CompareTo(b.Length - j);
            return shorter != 0 ? shorter : string.CompareOrdinal(a, b);
        }

        private static bool IsDigit(char c) => c >= '0' && c <= '9';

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
}
