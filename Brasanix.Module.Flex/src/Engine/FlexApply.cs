/*
 * Turns a dictionary of picked values into family parameter writes, and renders numbers for titles
 * and reports. Apply matches each pick to its FlexParam by name and to the FamilyParameter in the
 * family, then One hands it to FlexEngine.Commit as its own transaction. Write converts the value
 * to what FamilyManager.Set takes for that kind. Restore runs the same Apply inside a
 * TransactionGroup and assimilates it, so the whole return collapses into a single undo step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Brasanix.Core;

namespace Brasanix.Module.Flex.Engine
{
    /// <summary>
    /// Per-pick report filled from FlexEngine's FlexOutcome; only picks that reached a commit get
    /// one.
    /// </summary>
    public sealed class ApplyResult
    {
        public string Name = string.Empty;
        /// <summary>
        /// The pick exactly as it was posted, before any unit conversion or rounding.
        /// </summary>
        public object Value;
        public bool Broken;
        public string Reason = string.Empty;
        public long Milliseconds;
        public int VisibilityChanges;
    }

    /// <summary>
    /// Writes the chosen amounts into the document, one commit per parameter, each judged by
    /// the probe's own bar — a pick that breaks the family is refused without cost, exactly as
    /// a single probe would be, and the picks before it stay.
    /// </summary>
    public static class ParamWrite
    {
        /// <summary>
        /// The return to the families' own amounts as one step.
        /// </summary>
        /// <remarks>
        /// A group spanning the whole return keeps it to one Ctrl+Z, and a return that fails
        /// is dropped whole rather than half kept.
        /// </remarks>
        public static List<ApplyResult> Restore(Document doc, IEnumerable<FlexParam> meta, Dictionary<string, object> snapshot)
        {
            // An empty snapshot returns an empty list before any group is opened, so nothing lands
            // on the undo stack.
            if (doc == null || snapshot == null || snapshot.Count == 0)
            {
                return new List<ApplyResult>();
            }

            using (TransactionGroup group = new TransactionGroup(doc, "Флекс: возврат к исходным"))
            {
                try
                {
                    // If the group will not start, the picks are still written, but each commit
                    // becomes its own undo step.
                    if (group.Start() != TransactionStatus.Started)
                    {
                        return Apply(doc, meta, snapshot);
                    }

                    List<ApplyResult> result = Apply(doc, meta, snapshot);
                    // Assimilate merges every commit made by Apply into one entry named after the
                    // group.
                    group.Assimilate();
                    return result;
                }
                catch (Exception error)
                {
                    // The unfinished group is disposed by the using block, which Revit rolls back,
                    // and no results are reported.
                    BrasanixLog.Write("flex: возврат не схлопнулся в один шаг — " + error.Message);
                    return new List<ApplyResult>();
                }
            }
        }

        public static List<ApplyResult> Apply(Document doc, IEnumerable<FlexParam> meta, Dictionary<string, object> wanted)
        {
            List<ApplyResult> done = new List<ApplyResult>();
            // Only family documents carry a FamilyManager; anything else yields no results.
            if (doc == null || !doc.IsFamilyDocument || wanted == null || wanted.Count == 0)
            {
                return done;
            }

            FamilyManager fm = doc.FamilyManager;
            if (fm == null)
            {
                return done;
            }

            // Names compare ordinally, and a duplicate name in meta keeps its first entry, so
            // ToDictionary cannot throw.
            Dictionary<string, FlexParam> byName = (meta ?? Enumerable.Empty<FlexParam>())
                .GroupBy(p => p.Name, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
            // Each pick commits before the next one starts, so a pick that breaks is rolled back
            // alone while earlier ones stay.
            foreach (KeyValuePair<string, object> pick in wanted)
            {
                FlexParam info;
                if (!byName.TryGetValue(pick.Key, out info))
                {
                    continue;
                }

                // A pick whose name is unknown to meta or missing from the family is skipped
                // silently and gets no result.
                FamilyParameter parameter = Find(fm, pick.Key);
                if (parameter == null)
                {
                    continue;
                }

                done.Add(One(doc, fm, parameter, info, pick.Value));
            }

            return done;
        }

        private static ApplyResult One(Document doc, FamilyManager fm, FamilyParameter parameter, FlexParam info, object value)
        {
            ApplyResult result = new ApplyResult { Name = info.Name, Value = value };
            // Only numeric kinds get the strict check; strings and other kinds go through the
            // host's own failure handling.
            FlexOutcome outcome = FlexEngine.Commit(doc, Title(info, value), () => Write(fm, parameter, info, value), honor: Numeric(info));
            result.Broken = outcome.Broken;
            result.Reason = outcome.Reason;
            result.Milliseconds = outcome.Milliseconds;
            result.VisibilityChanges = outcome.VisibilityChanges;
            return result;
        }

        /// <summary>
        /// Whether a pick of this kind is held to the probe's own check: every numeric kind is.
        /// </summary>
        private static bool Numeric(FlexParam info)
        {
            if (BrasanixParamKinds.IsNumeric(info.Kind))
            {
                return true;
            }

            return false;
        }

        private static void Write(FamilyManager fm, FamilyParameter parameter, FlexParam info, object value)
        {
            switch (info.Kind)
            {
                case BrasanixParamKind.Length:
                case BrasanixParamKind.Angle:
                case BrasanixParamKind.Area:
                case BrasanixParamKind.Volume:
                case BrasanixParamKind.Number:
                    fm.Set(parameter, info.ToRevit(ToDouble(value)));
                    break;
                case BrasanixParamKind.Integer:
                    // Math.Round rounds halves to even, so 2.5 is written as 2 and 3.5 as 4.
                    fm.Set(parameter, (int)Math.Round(ToDouble(value)));
                    break;
                case BrasanixParamKind.YesNo:
                    // Only a boxed true writes 1; any other value, including an int 1, writes 0.
                    fm.Set(parameter, value is bool && (bool)value ? 1 : 0);
                    break;
                default:
                    // A non-string value reaches here as an empty string.
                    fm.Set(parameter, value as string ?? string.Empty);
                    break;
            }
        }

        private static double ToDouble(object value)
        {
            if (value is double)
            {
                return (double)value;
            }
            if (value is int)
            {
                return (int)value;
            }
            if (value is bool)
            {
                return (bool)value ? 1 : 0;
            }

            // Types other than double, int or bool, such as long or float, count as 0.
            return 0;
        }

        internal static FamilyParameter Find(FamilyManager fm, string name)
        {
            try
            {
                // Matching is ordinal and exact, and the first match wins; any API exception turns
                // into null, which callers treat as not found.
                return fm.GetParameters().FirstOrDefault(p =>
                    string.Equals(p.Definition?.Name, name, StringComparison.Ordinal));
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>The commit's title: the parameter and the value being written, with its unit.</summary>
        private static string Title(FlexParam info, object value)
        {
            // Bools show as Да or Нет, strings as they are, and everything else through
            // FlexNumber.Text, so a value of 2.0 prints as 2.
            string text = value is bool ? ((bool)value ? "Да" : "Нет") : value as string ?? FlexNumber.Text(ToDouble(value));
            string unit = info.Unit.Length > 0 ? " " + info.Unit : string.Empty;
            return "Флекс: " + info.Name + " = " + text + unit;
        }
    }

    public static class FlexNumber
    {
        /// <summary>
        /// The tolerance matches the three-decimal rounding used by Text.
        /// </summary>
        public static bool Same(double a, double b) => Math.Abs(a - b) < 0.0005;

        public static string Text(double value)
        {
            double rounded = Math.Round(value, 3);
            // Rounds to three decimals first, then drops the decimals when the result is whole:
            // 1999.9996 gives 2000 and prints without a fraction, while 0.1234 prints as 0.123.
            // Separators follow the current culture.
            return Math.Abs(rounded - Math.Round(rounded)) < 1e-9
                ? Math.Round(rounded).ToString("#,0")
                : rounded.ToString("#,0.###");
        }
    }
}
