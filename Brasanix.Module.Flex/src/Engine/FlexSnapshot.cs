/*
 * Reads an open family document into plain data for the task pane, without writing anything to it.
 * Read collects the family name, category, path and type names, then builds one FlexParam per
 * family parameter from the current type, or from the first named type if none is current.
 * Non-formula parameters go to Params and formula-driven ones to Formulas. ReadParam sets units
 * before reading the value, because ToShown depends on them. It then works out the reason a
 * parameter is locked and, for numeric kinds, derives the slider range. Group order is computed
 * only from Params.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Brasanix.Core;

namespace Brasanix.Module.Flex.Engine
{
    /// <summary>One family parameter as the task pane needs it, already converted to the document's units.</summary>
    public sealed class FlexParam
    {
        public string Name = string.Empty;
        /// <summary>
        /// A parameter keeps this group label and int.MaxValue rank unless ReadParam overwrites
        /// them, and that rank sorts last.
        /// </summary>
        public string Group = "Прочее";
        public int GroupRank = int.MaxValue;
        public bool IsInstance;
        public bool IsShared;
        public bool ByFormula;
        public bool IsReporting;
        public BrasanixParamKind Kind = BrasanixParamKind.Other;
        public string Unit = string.Empty;
        public string Formula = string.Empty;
        public bool Editable;
        /// <summary>
        /// Empty means editable; otherwise it holds the first reason Lock found.
        /// </summary>
        public string Locked = string.Empty;
        public string Text = string.Empty;           // the type's value as the document writes it
        public double Number;                        // that value in displayed units, for the slider
        public bool Flag;
        public double Lo;                            // slider bounds in displayed units
        public double Hi;
        public double Step = 1;
        public double ToInternal = 1;                // displayed units into Revit's internal feet/radians

        /// <summary>
        /// Numeric kinds except Integer; ParamRun sweeps only these.
        /// </summary>
        public bool Dimensional => BrasanixParamKinds.IsNumeric(Kind) && Kind != BrasanixParamKind.Integer;

        public double ToRevit(double shown) => shown * ToInternal;

        /// <summary>
        /// A factor near zero would blow up the division, so the internal value is passed through
        /// unchanged; with ToInternal 0.5, an internal 5 shows as 10.
        /// </summary>
        public double ToShown(double internalValue) =>
            Math.Abs(ToInternal) < 1e-12 ? internalValue : internalValue / ToInternal;
    }

    /// <summary>
    /// Everything the task pane needs to know about the document in front of it — the family,
    /// its types, and its parameters with their ranges.
    /// 
    /// Reading is cheap and writing is not: building this builds nothing in the model.
    /// </summary>
    public sealed class FlexSnapshot
    {
        public string FamilyName = string.Empty;
        public string Category = string.Empty;
        public string Path = string.Empty;
        public List<string> Types = new List<string>();
        public string CurrentType = string.Empty;
        public List<FlexParam> Params = new List<FlexParam>();
        public List<FlexParam> Formulas = new List<FlexParam>();
        public List<string> Groups = new List<string>();

        public static FlexSnapshot Read(Document doc)
        {
            FlexSnapshot snapshot = new FlexSnapshot();
            if (doc == null || !doc.IsFamilyDocument)
            {
                return snapshot;
            }

            snapshot.FamilyName = NameOf(doc);
            snapshot.Path = doc.PathName ?? string.Empty;
            snapshot.Category = CategoryOf(doc);

            FamilyManager fm = doc.FamilyManager;
            if (fm == null)
            {
                return snapshot;
            }

            // Unnamed types are dropped; the sorted names use TypeOrder, while typeObjects keeps
            // the FamilyManager's own order.
            List<FamilyType> typeObjects = fm.Types.Cast<FamilyType>().Where(t => !string.IsNullOrEmpty(t.Name)).ToList();
            snapshot.Types = typeObjects.Select(t => t.Name).OrderBy(n => n, TypeOrder.Instance).ToList();

            FamilyType current = fm.CurrentType;
            if (current == null || string.IsNullOrEmpty(current.Name))
            {
                // The fallback is the first named type in the FamilyManager's order, not the first
                // in the sorted list.
                current = typeObjects.FirstOrDefault();
            }

            snapshot.CurrentType = current?.Name ?? string.Empty;

            BrasanixUnits units = BrasanixUnits.Read(doc);
            foreach (FamilyParameter fp in fm.GetParameters())
            {
                FlexParam info;
                try
                {
                    // A parameter whose reading throws is left out of both lists.
                    info = ReadParam(fp, current, units);
                }
                catch (Exception)
                {
                    continue;
                }

                if (info.ByFormula)
                {
                    snapshot.Formulas.Add(info);
                }
                else
                {
                    snapshot.Params.Add(info);
                }
            }

            // Groups ordered by rank, and inside a rank by where each group first appears
            // among the parameters — the pane takes the group list from here verbatim.
            List<FlexParam> walked = new List<FlexParam>();
            foreach (FlexParam info in snapshot.Params)
            {
                // This pass only finds each group's first parameter; snapshot.Groups is replaced
                // below.
                if (!snapshot.Groups.Contains(info.Group))
                {
                    snapshot.Groups.Add(info.Group);
                    walked.Add(info);
                }
            }

            // Example: with groups seen as B (rank 2), then A (rank 1), then B again, walked holds
            // the first B and the A parameter, and the result is A, then B. Equal ranks keep the
            // order in which each group first appeared.
            snapshot.Groups = walked
                .OrderBy(p => p.GroupRank)
                .ThenBy(p => snapshot.Params.IndexOf(p))
                .Select(p => p.Group)
                .ToList();
            return snapshot;
        }

        private static string NameOf(Document doc)
        {
            string title = doc.Title ?? string.Empty;
            // The extension is stripped case-insensitively, so Door.RFA becomes Door.
            if (title.EndsWith(".rfa", StringComparison.OrdinalIgnoreCase))
            {
                title = title.Substring(0, title.Length - 4);
            }

            return title.Length == 0 ? "Без имени" : title;
        }

        private static string CategoryOf(Document doc)
        {
            try
            {
                // A missing owner family or category, a blank name, or an exception all fall back
                // to the fixed label.
                string name = doc.OwnerFamily?.FamilyCategory?.Name;
                if (!string.IsNullOrWhiteSpace(name))
                {
                    return name;
                }
            }
            catch (Exception)
            {
            }

            return "Без категории";
        }

        private static FlexParam ReadParam(FamilyParameter p, FamilyType type, BrasanixUnits units)
        {
            Definition def = p.Definition;
            string group = BrasanixParamGroups.LabelOf(def);
            FlexParam info = new FlexParam
            {
                Name = def.Name,
                Group = group,
                GroupRank = BrasanixParamGroups.RankOf(def, group),
                IsInstance = p.IsInstance,
                IsShared = p.IsShared,
                IsReporting = p.IsReporting,
                Formula = p.Formula ?? string.Empty,
                ByFormula = p.IsDeterminedByFormula,
                Kind = BrasanixFamilyRead.KindOf(p),
            };

            // The factor and label must be set before ReadValue, because ToShown divides by
            // ToInternal.
            info.ToInternal = units.FactorOf(info.Kind);
            info.Unit = units.LabelOf(info.Kind);

            ReadValue(info, p, type);
            Lock(info, p);
            Bounds(info);
            return info;
        }

        private static void ReadValue(FlexParam info, FamilyParameter p, FamilyType type)
        {
            // With no type, Number stays 0 and Text stays empty, and Bounds then falls back to the
            // fixed zero range.
            if (type == null)
            {
                return;
            }

            try
            {
                switch (p.StorageType)
                {
                    case StorageType.Double:
                        double? dbl = type.AsDouble(p);
                        if (dbl.HasValue)
                        {
                            // The number is converted to displayed units for the slider, while
                            // Text keeps Revit's own formatted string.
                            info.Number = info.ToShown(dbl.Value);
                        }

                        info.Text = type.AsValueString(p) ?? string.Empty;
                        break;
                    case StorageType.Integer:
                        int? intg = type.AsInteger(p);
                        if (intg.HasValue)
                        {
                            info.Number = intg.Value;
                            // Any nonzero integer reads as true, for Yes/No and for other integer
                            // kinds alike.
                            info.Flag = intg.Value != 0;
                        }

                        info.Text = info.Kind == BrasanixParamKind.YesNo
                            ? (info.Flag ? "Да" : "Нет")
                            : intg.HasValue ? intg.Value.ToString() : string.Empty;
                        break;
                    case StorageType.String:
                        info.Text = type.AsString(p) ?? string.Empty;
                        break;
                    default:
                        info.Text = type.AsValueString(p) ?? string.Empty;
                        break;
                }
            }
            catch (Exception)
            {
            }
        }

        private static void Lock(FlexParam info, FamilyParameter p)
        {
            // Checks run in priority order and only the first matching reason is kept, so a
            // formula-driven parameter that is also read-only shows the formula reason.
            if (info.ByFormula)
            {
                info.Locked = "Значение ведёт формула";
            }
            else if (info.IsReporting)
            {
                info.Locked = "Отчётный параметр: значение приходит из геометрии";
            }
            else if (BrasanixFamilyRead.IsReadOnly(p))
            {
                info.Locked = "Только для чтения";
            }
            else if (info.Kind == BrasanixParamKind.Other)
            {
                info.Locked = "Тип значения панель не правит";
            }

            info.Editable = info.Locked.Length == 0;
        }

        /// <summary>
        /// The slider's range scales with the parameter's own starting value by the configured
        /// factors. A value that is not positive has no range of its own, so it gets fixed
        /// fallbacks — otherwise the user could never raise it.
        /// </summary>
        private static void Bounds(FlexParam info)
        {
            if (!BrasanixParamKinds.IsNumeric(info.Kind))
            {
                return;
            }

            FlexConfig config = FlexConfig.Current;
            double lo;
            double hi;
            if (info.Number > 0)
            {
                // Lo is clamped at 0 so a negative factor cannot push the range below zero.
                lo = Math.Max(0, info.Number * config.LoFactor);
                hi = info.Number * config.HiFactor;
            }
            else
            {
                // Negative values take this branch too, not only zero.
                lo = config.ZeroLo;
                hi = config.ZeroHi;
            }

            // Angle uses its own step and Integer uses 1. Other kinds choose a coarse or fine step
            // by the unsnapped span, which compares against CoarseFrom before the edges are
            // rounded.
            double step = info.Kind == BrasanixParamKind.Angle ? config.AngleStep : info.Kind == BrasanixParamKind.Integer ? 1 : hi - lo > config.CoarseFrom ? config.CoarseStep : config.FineStep;

            // The edges snap outward to whole steps. With Number 333, factors 0.5 and 2 and a step
            // of 10, the range 166.5 to 666 becomes 160 to 670.
            lo = Math.Floor(lo / step) * step;
            hi = Math.Ceiling(hi / step) * step;
            if (hi - lo < step)
            {
                // A range narrower than one step is widened to ten steps above lo.
                hi = lo + step * 10;
            }

            info.Lo = lo;
            info.Hi = hi;
            info.Step = step;
        }
    }
}
