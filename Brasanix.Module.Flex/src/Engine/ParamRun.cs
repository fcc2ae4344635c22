/*
 * Probes each editable dimensional parameter at the two edges of its range to find values where
 * the family fails to rebuild. Run filters the parameters, opens a TransactionGroup, and lets Walk
 * try the high edge and then the low edge through FlexEngine.Commit with honor set. Faults gather
 * in ParamRunResult. The group is rolled back in a finally block, so the sweep leaves no change
 * behind, and Report turns the result into a status line.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.Revit.DB;
using Brasanix.Core;

namespace Brasanix.Module.Flex.Engine
{
    public sealed class ParamFault
    {
        public string Name = string.Empty;
        /// <summary>
        /// The tried value in displayed units, as set on the slider; ToRevit converts it only for
        /// the write.
        /// </summary>
        public double Value;
        /// <summary>
        /// True when the fault came from the lower edge.
        /// </summary>
        public bool Low;
        public string Unit = string.Empty;
        public string Reason = string.Empty;
    }

    public sealed class ParamRunResult
    {
        public int Total;
        public long Milliseconds;
        public bool Canceled;
        public List<ParamFault> Broken = new List<ParamFault>();
    }

    /// <summary>
    /// Tries every editable dimensional parameter at its range's two edges. The window must never
    /// leave a document changed, which is why the whole sweep lives inside one group that is
    /// always rolled back.
    /// </summary>
    public static class ParamRun
    {
        /// <summary>
        /// Every editable dimensional parameter raised and lowered to its range's two edges.
        /// </summary>
        /// <param name="doc">The open family document.</param>
        /// <param name="meta">The parameters the browser already has.</param>
        /// <param name="bounds">Per-parameter limits from the browser; missing or short entries
        /// fall back to the range each parameter already derived for itself.</param>
        public static ParamRunResult Run(Document doc, IEnumerable<FlexParam> meta, IDictionary<string, double[]> bounds, Action<string, int, int> step = null, Func<bool> canceled = null)
        {
            ParamRunResult result = new ParamRunResult();
            if (doc == null || !doc.IsFamilyDocument)
            {
                return result;
            }

            FamilyManager fm = doc.FamilyManager;
            if (fm == null)
            {
                return result;
            }

            List<FlexParam> list = (meta ?? Enumerable.Empty<FlexParam>())
                .Where(p => p.Editable && p.Dimensional)
                .ToList();
            // Total counts the parameters that qualify, even if the run is canceled before
            // reaching them.
            result.Total = list.Count;
            if (list.Count == 0)
            {
                return result;
            }

            Stopwatch watch = Stopwatch.StartNew();
            using (TransactionGroup group = new TransactionGroup(doc, "Флекс: прогон параметров"))
            {
                // If the group will not start, nothing is tried and Milliseconds stays zero.
                if (group.Start() != TransactionStatus.Started)
                {
                    return result;
                }

                try
                {
                    Walk(doc, fm, list, bounds, result, step, canceled);
                }
                finally
                {
                    try
                    {
                        // Undoes every edge that held, along with its values, whether Walk
                        // finished, was canceled or threw.
                        group.RollBack();
                    }
                    catch (Exception error)
                    {
                        BrasanixLog.Write("flex: откат прогона параметров не удался — " + error.Message);
                    }
                }
            }

            watch.Stop();
            result.Milliseconds = watch.ElapsedMilliseconds;
            return result;
        }

        private static void Walk(Document doc, FamilyManager fm, List<FlexParam> list, IDictionary<string, double[]> bounds, ParamRunResult result, Action<string, int, int> step, Func<bool> canceled)
        {
            for (int i = 0; i < list.Count; i++)
            {
                // Checked before each parameter, so both edges of the current parameter always
                // finish.
                if (canceled != null && canceled())
                {
                    result.Canceled = true;
                    return;
                }

                FlexParam info = list[i];
                if (step != null)
                {
                    step(info.Name, i, list.Count);
                }

                double a = info.Lo;
                double b = info.Hi;
                double[] borders;
                // An entry from the browser overrides the derived range only when it has at least
                // two numbers; any extra numbers are ignored.
                if (bounds != null && bounds.TryGetValue(info.Name, out borders) && borders.Length >= 2)
                {
                    a = borders[0];
                    b = borders[1];
                }

                // A reversed or empty range is skipped without a fault.
                if (b <= a)
                {
                    continue;
                }

                // The high edge goes first. An edge that holds stays set inside the group, so
                // later parameters are tried with earlier ones left at their last edge that held.
                Edge(doc, fm, info, b, false, result);
                Edge(doc, fm, info, a, true, result);
            }
        }

        private static void Edge(Document doc, FamilyManager fm, FlexParam info, double value, bool low, ParamRunResult result)
        {
            FamilyParameter parameter;
            try
            {
                parameter = ParamWrite.Find(fm, info.Name);
                if (parameter == null)
                {
                    return;
                }

                // The title carries the tried value so each probe is named in the transaction list
                // before the group rollback.
                FlexOutcome outcome = FlexEngine.Commit(doc, "Флекс: проба " + info.Name + " = " + FlexNumber.Text(value),
                    () => fm.Set(parameter, info.ToRevit(value)), honor: true);
                if (!outcome.Broken)
                {
                    return;
                }

                result.Broken.Add(new ParamFault { Name = info.Name, Value = value, Low = low, Unit = info.Unit, Reason = outcome.Reason });
            }
            catch (Exception error)
            {
                // An exception that escapes, such as one from Find, is recorded as a fault with
                // its shortened message instead of stopping the sweep.
                result.Broken.Add(new ParamFault { Name = info.Name, Value = value, Low = low, Unit = info.Unit, Reason = "Значение не принимается: " + FlexEngine.Brief(error.Message) });
            }
        }

        public static string Report(ParamRunResult run)
        {
            if (run == null || run.Total == 0)
            {
                return "Размерных параметров, которые можно тянуть, в семействе нет.";
            }

            if (run.Broken.Count == 0)
            {
                // A canceled run with no faults gets its own wording, because not every parameter
                // was tried.
                if (run.Canceled)
                {
                    return "Прогон прерван — до остановки ни один параметр не сломался, за " + run.Milliseconds + " мс.";
                }

                return "Все " + run.Total + " держат края своих рамок — за " + run.Milliseconds + " мс. Расширьте рамки, если хотите искать дальше.";
            }

            // Distinct merges only identical name-and-value texts, so a parameter that breaks at
            // both edges appears twice with its two values.
            List<string> names = run.Broken
                .Select(b => b.Name + " на " + FlexNumber.Text(b.Value) + (b.Unit.Length > 0 ? " " + b.Unit : string.Empty))
                .Distinct()
                .ToList();

            string tail = "Ломаются: " + string.Join("; ", names) + ". Перекрестием в строке найдите точную границу.";
            return run.Canceled ? tail + " Прогон прерван." : tail;
        }
    }
}
