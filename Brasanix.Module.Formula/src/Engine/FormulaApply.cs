/*
 * Writes a batch of formula edits into a family document inside one transaction. Each edit runs in
 * its own subtransaction, so an edit that fails is rolled back alone and recorded in Failed with a
 * readable reason. HushFailures is attached as the failure preprocessor: it deletes warnings, and
 * on any error it collects the message texts and has the whole transaction rolled back at commit.
 * When the commit fails, Applied is reset and Summary explains the rollback using those collected
 * messages. Otherwise Summary counts the applied, created and removed edits and lists up to eight
 * failures.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Brasanix.Core;

namespace Brasanix.Module.Formula.Engine
{
    public class FormulaEdit
    {
        public string Name;
        public string Was = "";        // прежняя — чтобы показать, что меняется
        public string Now = "";        // пусто — формулу снять
        public string Group = "";      // родовое имя раздела — для нового параметра
        /// <summary>
        /// Run fills this in with the reason when the edit is rolled back.
        /// </summary>
        public string Error;
        public bool   Create;          // параметра ещё нет в семействе
        public bool   Remove;          // параметр снять с семейства
        public BrasanixParamKind Kind;
        public bool   IsInstance;
    }

    public class ApplyResult
    {
        public int    Applied;
        public int    Created;
        public int    Removed;
        public bool   RolledBack;     // транзакция не зафиксирована — в файле остаётся прежнее
        public List<FormulaEdit> Failed = new List<FormulaEdit>();    // не применённые, с объяснениями
        public string Summary = "";
    }

    /// <summary>
    /// Предупреждения снимаются с журнала; тексты ошибок собираются,
    /// а сама транзакция при ошибках откатывается.
    /// </summary>
    public class HushFailures : IFailuresPreprocessor
    {
        public System.Collections.Generic.List<string> Errors = new System.Collections.Generic.List<string>();

        public FailureProcessingResult PreprocessFailures(FailuresAccessor a)
        {
            var all = a.GetFailureMessages();
            bool unresolved = false;
            foreach (var m in all)
            {
                // Warnings are deleted, so only errors decide whether the transaction survives.
                if (m.GetSeverity() == FailureSeverity.Warning) { a.DeleteWarning(m); continue; }
                unresolved = true;
                // текст ошибки — для сообщения об откате
                try { var s = m.GetDescriptionText();
                    // Blank and repeated texts are skipped. If reading a text throws, the failure
                    // still counts as unresolved.
                    if (!string.IsNullOrWhiteSpace(s) && !Errors.Contains(s)) Errors.Add(s);
                } catch { }
            }
            // Any non-warning failure rolls back the whole transaction, including subtransactions
            // that already committed.
            return unresolved ? FailureProcessingResult.ProceedWithRollBack
                              : FailureProcessingResult.Continue;
        }
    }

    /// <summary>
    /// Запись формул в семейство. Своя транзакция; каждая строка — в субтранзакции:
    /// плохая формула не валит остальные.
    /// </summary>
    public static class FormulaApply
    {
        public static ApplyResult Run(Document doc, IList<FormulaEdit> edits)
        {
            var res = new ApplyResult();
            // A null or non-family document, or a null or empty edit list, returns before any
            // transaction starts.
            if (doc == null || !doc.IsFamilyDocument || edits == null || edits.Count == 0)
            {
                res.Summary = "Записывать нечего.";
                return res;
            }

            var hush = new HushFailures();
            using (var tx = new Transaction(doc, "Brasanix: формулы семейства"))
            {
                tx.Start();
                var opts = tx.GetFailureHandlingOptions();
                opts.SetFailuresPreprocessor(hush);
                opts.SetForcedModalHandling(false);
                opts.SetClearAfterRollback(true);
                tx.SetFailureHandlingOptions(opts);

                foreach (var e in edits)
                {
                    using (var sub = new SubTransaction(doc))
                    {
                        sub.Start();
                        try
                        {
                            // New parameters are added first. Existing ones are matched by exact
                            // ordinal name, and a missing one throws here and is recorded as a
                            // failed edit.
                            FamilyParameter fp = e.Create ? Create(doc, e) : Find(doc, e.Name);
                            if (fp == null) throw new System.InvalidOperationException("параметр не найден в семействе");
                            // Remove takes priority over Now. With both Create and Remove set, the
                            // parameter is added and then removed in the same subtransaction.
                            if (e.Remove)
                            {
                                doc.FamilyManager.RemoveParameter(fp);
                                sub.Commit();
                                res.Applied++;
                                res.Removed++;
                                continue;
                            }
                            // формулу новому параметру — только когда она есть
                            if (!e.Create || !string.IsNullOrWhiteSpace(e.Now))
                                doc.FamilyManager.SetFormula(fp, string.IsNullOrWhiteSpace(e.Now) ? null : e.Now);
                            // By this point, an existing parameter with a blank Now has had its
                            // formula cleared by passing null, and a new parameter with a blank
                            // Now is left without a formula.
                            sub.Commit();
                            res.Applied++;
                            if (e.Create) res.Created++;
                        }
                        catch (System.Exception ex)
                        {
                            // This undoes only the current edit, including any parameter it just
                            // added. The other edits stay.
                            sub.RollBack();
                            e.Error = Explain(ex);
                            res.Failed.Add(e);
                        }
                    }
                }

                // A status other than Committed, for example after HushFailures requests a
                // rollback, means every edit was undone.
                if (tx.Commit() != TransactionStatus.Committed)
                {
                    res.RolledBack = true;
                    // Created and Removed keep their counts, but the rollback branch of Describe
                    // does not read them.
                    res.Applied = 0;   // всё вернулось — считать нечего
                }
            }

            res.Summary = Describe(res, hush);
            BrasanixLog.Write("formula: применено " + res.Applied +
                           ", не принято " + res.Failed.Count + (res.RolledBack ? ", откат" : ""));
            return res;
        }

        // параметр добавляется своим родом в группу, найденную по имени раздела
        private static FamilyParameter Create(Document doc, FormulaEdit e)
        {
            return doc.FamilyManager.AddParameter(e.Name, GroupOf(doc, e.Group), SpecOf(e.Kind), e.IsInstance);
        }

        private static string LabelOfGroup(Definition def)
        {
            // When the label lookup throws, the label is an empty string.
            try { return LabelUtils.GetLabelForGroup(def.GetGroupTypeId()); } catch { return ""; }
        }

        // группа существующего параметра с совпавшим именем раздела; иначе — Общие
        private static ForgeTypeId GroupOf(Document doc, string label)
        {
            // The first parameter whose group label matches, ignoring case under the current
            // culture, supplies the group. For example, a label that no parameter carries falls
            // back to General. Null and empty ids are skipped.
            foreach (FamilyParameter p in doc.FamilyManager.GetParameters())
            {
                if (!string.Equals(LabelOfGroup(p.Definition), label,
                                   System.StringComparison.CurrentCultureIgnoreCase)) continue;
                try
                {
                    var id = p.Definition.GetGroupTypeId();
                    if (id != null && !id.Empty()) return id;
                }
                catch { }
            }
            return GroupTypeId.General;
        }

        private static ForgeTypeId SpecOf(Brasanix.Core.BrasanixParamKind k)
        {
            // Any kind not listed becomes a plain Number.
            switch (k)
            {
                case Brasanix.Core.BrasanixParamKind.Length:   return SpecTypeId.Length;
                case Brasanix.Core.BrasanixParamKind.Angle:    return SpecTypeId.Angle;
                case Brasanix.Core.BrasanixParamKind.Area:     return SpecTypeId.Area;
                case Brasanix.Core.BrasanixParamKind.YesNo:   return SpecTypeId.Boolean.YesNo;
                case Brasanix.Core.BrasanixParamKind.Integer: return SpecTypeId.Int.Integer;
                case Brasanix.Core.BrasanixParamKind.Text:     return SpecTypeId.String.Text;
                default:                  return SpecTypeId.Number;
            }
        }

        private static FamilyParameter Find(Document doc, string name)
        {
            return doc.FamilyManager.GetParameters().Cast<FamilyParameter>()
                   .FirstOrDefault(p => System.StringComparer.Ordinal.Equals(p.Definition.Name, name));
        }

        /// <summary>
        /// Known English message fragments map to Russian explanations. Any other message is cut to
        /// its first line, so "X\r\nY" becomes "X".
        /// </summary>
        private static string Explain(System.Exception ex)
        {
            var m = ex.Message ?? "";
            if (m.IndexOf("cannot be assigned", System.StringComparison.OrdinalIgnoreCase) >= 0)
                return "параметр формулу не принимает";
            if (m.IndexOf("invalid formula", System.StringComparison.OrdinalIgnoreCase) >= 0)
                return "Revit не разобрал формулу: опечатка в имени, лишний знак или несовместимый тип";
            if (m.IndexOf("Formula setting failed", System.StringComparison.OrdinalIgnoreCase) >= 0)
                return "круговая ссылка или деление на ноль";
            return m.Split('\r', '\n')[0];
        }

        private static string Describe(ApplyResult res, HushFailures hush)
        {
            if (res.RolledBack)
            {
                // At most five collected Revit messages are shown.
                var revit = hush.Errors.Count > 0
                    ? "\n\nRevit сообщил:\n" + string.Join("\n", hush.Errors.Take(5))
                    : "";
                return "Правки откачены: после них семейство перестало перестраиваться." + revit +
                       "\n\nВ файле ничего не изменилось — можно поправить формулу и попробовать снова.";
            }
            var parts = new List<string>();
            if (res.Created > 0) parts.Add("новых параметров: " + res.Created);
            if (res.Removed > 0) parts.Add("удалено: " + res.Removed);
            // Without a rollback, zero applied edits means every edit failed.
            var s = res.Applied == 0 ? "Ни одна правка не записана."
                  : "Записано правок: " + res.Applied +
                    (parts.Count > 0 ? ", из них " + string.Join(", ", parts) : "") + ".";
            if (res.Failed.Count > 0)
                s += "\n\nНе принято " + res.Failed.Count + ":\n" +
                     string.Join("\n", res.Failed.Take(8).Select(f => "· " + f.Name + " — " + f.Error));
            // The undo hint appears only when something was actually written.
            if (res.Applied > 0) s += "\n\nОтменяется одним Ctrl+Z в Revit.";
            return s;
        }
    }
}
