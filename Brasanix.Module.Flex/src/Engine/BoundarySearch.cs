/*
 * Searches for the range over which one family parameter keeps rebuilding. Run resolves the
 * parameter and opens a transaction group. It checks that the start value builds, then lets Side
 * test each edge and bisect towards it through Builds; each test commits a change through
 * FlexEngine.Commit. The group is rolled back at the end, and Report turns the BoundaryResult into
 * the note's text. The BoundaryResult gathers the step count, the first failure reason and a
 * cancel flag that stays set once raised.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Brasanix.Core;

namespace Brasanix.Module.Flex.Engine
{
    /// <summary>
    /// Where one parameter stops rebuilding: from the value known to work, each edge of the range
    /// is tried, and an edge that breaks is halved towards the working value down to one slider
    /// step. The whole search lives in one group that is always rolled back, so the pane never
    /// leaves a document changed.
    /// </summary>
    public static class BoundarySearch
    {
        public static BoundaryResult Run(Document doc, FlexParam meta, double lo, double hi, double works, Action<double, int> step, Func<bool> canceled)
        {
            FamilyManager fm = doc != null && doc.IsFamilyDocument ? doc.FamilyManager : null;
            FamilyParameter parameter = fm == null || meta == null ? null : ParamWrite.Find(fm, meta.Name);
            if (parameter == null)
            {
                // Null tells the pane the search did not take place.
                BrasanixLog.Write("flex: граница — параметр не найден в документе: " + meta?.Name);
                return null;
            }

            BoundaryResult result = new BoundaryResult { Name = meta.Name, Lo = lo, Hi = hi, WorksLo = works, WorksHi = works };
            // The search is as fine as the slider: a finer boundary could not be set by hand anyway.
            double precision = meta.Step > 0 ? meta.Step : Math.Max((hi - lo) / 100, 1e-6);
            // The closure carries the same result into every build, so Steps and Reason add up
            // over both sides.
            Func<double, bool> builds = value => Builds(doc, fm, parameter, meta, value, result, step);

            using (TransactionGroup group = new TransactionGroup(doc, "Флекс: граница " + meta.Name))
            {
                if (group.Start() != TransactionStatus.Started)
                {
                    BrasanixLog.Write("flex: граница — группа не открылась");
                    return null;
                }

                try
                {
                    // The bisection needs a known working value; if the start already breaks there
                    // is nothing to halve towards.
                    if (!builds(works))
                    {
                        result.NoStart = true;
                        return result;
                    }

                    // The upper edge first, as in the parameter run.
                    double at;
                    double breaks;
                    // Math.Max/Min keep the edge on the far side of the start; if works is already
                    // past hi, the edge equals works and Side returns at once without a build.
                    result.BrokeHi = Side(builds, works, Math.Max(hi, works), precision, canceled, result, out at, out breaks);
                    result.WorksHi = at;
                    result.BreaksHi = breaks;
                    result.BrokeLo = Side(builds, works, Math.Min(lo, works), precision, canceled, result, out at, out breaks);
                    result.WorksLo = at;
                    result.BreaksLo = breaks;
                    // A canceled search is never AllGood, even if neither side had broken before
                    // the stop.
                    result.AllGood = !result.Canceled && !result.BrokeLo && !result.BrokeHi;
                }
                finally
                {
                    try
                    {
                        // The rollback sits in finally, so it also runs on the NoStart return and
                        // after an exception, and undoes every commit the tests made. A failed
                        // rollback is only logged.
                        group.RollBack();
                    }
                    catch (Exception error)
                    {
                        BrasanixLog.Write("flex: откат поиска границы не удался — " + error.Message);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// One side of the range: true when the edge breaks, with the last working value and the
        /// first breaking one around the boundary.
        /// </summary>
        private static bool Side(Func<double, bool> builds, double good, double edge, double precision, Func<bool> canceled, BoundaryResult result, out double works, out double breaks)
        {
            works = good;
            breaks = edge;
            // Once the cancel flag is set, this check also makes the later side return at once
            // without building.
            if (Math.Abs(edge - good) < 1e-9 || Stop(canceled, result))
            {
                return false;
            }

            if (builds(edge))
            {
                works = edge;
                return false;
            }

            double bad = edge;
            // Invariant: good always builds and bad always breaks. Example: good 100, breaking
            // edge 500, precision 50; 300 builds, 400 breaks, 350 builds, and the gap of 50 ends
            // the loop with works 350 and breaks 400.
            while (Math.Abs(bad - good) > precision && !Stop(canceled, result))
            {
                double mid = (good + bad) / 2;
                if (builds(mid))
                {
                    good = mid;
                }
                else
                {
                    bad = mid;
                }
            }

            // If canceled mid-way, the side still reports broken with the bracket reached so far.
            works = good;
            breaks = bad;
            return true;
        }

        private static bool Stop(Func<bool> canceled, BoundaryResult result)
        {
            // The flag stays set, so one cancel stops both sides; canceled may be null.
            if (result.Canceled || (canceled != null && canceled()))
            {
                result.Canceled = true;
            }

            return result.Canceled;
        }

        private static bool Builds(Document doc, FamilyManager fm, FamilyParameter parameter, FlexParam meta, double value, BoundaryResult result, Action<double, int> step)
        {
            // Counted before the callback, so step sees a 1-based count that includes the current
            // try.
            result.Steps++;
            step?.Invoke(value, result.Steps);
            FlexOutcome outcome = FlexEngine.Commit(doc, "Флекс: граница " + meta.Name + " = " + FlexNumber.Text(value),
                () => fm.Set(parameter, meta.ToRevit(value)), honor: true);
            // Only the first failure's reason is kept.
            if (outcome.Broken && result.Reason.Length == 0)
            {
                result.Reason = outcome.Reason;
            }

            return !outcome.Broken;
        }

        public static string Report(BoundaryResult r, string unit)
        {
            if (r == null)
            {
                return "Поиск границы не состоялся.";
            }

            string u = string.IsNullOrEmpty(unit) ? string.Empty : " " + unit;
            string why = r.Reason.Length > 0 ? " Revit: " + r.Reason : string.Empty;
            if (r.NoStart)
            {
                return "На исходном значении геометрия уже не строится — делить не от чего. Верните параметр туда, где он работает, и ищите от него." + why;
            }

            if (r.AllGood)
            {
                return "Строится на всём диапазоне " + FlexNumber.Text(r.Lo) + "–" + FlexNumber.Text(r.Hi) + u
                       + ": оба края проверены, перестроений " + r.Steps + ". Расширьте рамки, если хотите искать дальше.";
            }

            // Reached when a side broke or the search was canceled; the working range spans the
            // values actually confirmed.
            List<string> parts = new List<string> { "Работает от " + FlexNumber.Text(r.WorksLo) + " до " + FlexNumber.Text(r.WorksHi) + u + "." };
            if (r.BrokeLo)
            {
                parts.Add("Снизу ломается на " + FlexNumber.Text(r.BreaksLo) + u + ".");
            }

            if (r.BrokeHi)
            {
                parts.Add("Сверху ломается на " + FlexNumber.Text(r.BreaksHi) + u + ".");
            }

            parts.Add("Перестроений: " + r.Steps + ".");
            if (r.Canceled)
            {
                parts.Add("Поиск прерван — рабочая зона может быть шире.");
            }

            return string.Join(" ", parts) + why;
        }
    }
}
