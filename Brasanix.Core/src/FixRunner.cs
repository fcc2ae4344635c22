/*
 * Takes the findings marked fixable and routes them into three groups: findings in the active
 * project, findings inside families (of the open model or an active family document), and findings
 * read from family files on disk. Each group ends in ApplyIn, which resolves each fix id through
 * BrasanixRegistry, filters findings with the fix's CanFix and runs the fix either in its own
 * transaction or bare. Families edited from a project are reloaded into it, and folder files are
 * saved as copies in an output folder. Findings that cannot be handled are counted as Skipped with
 * a note, and exceptions inside fixes are caught and recorded in the returned FixReport.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Brasanix.Core
{
    /// <summary>
    /// Применяет исправления к найденному — в открытом проекте, в семействах и в
    /// семействах из папки. Сам определяет, что из находок исправимо; проверке
    /// дополнительно спрашивать не нужно.
    /// </summary>
    public sealed class FixRunner
    {
        private readonly UIApplication _uiApp;

        public FixRunner(UIApplication uiApp)
        {
            _uiApp = uiApp ?? throw new ArgumentNullException(nameof(uiApp));
        }

        public FixReport Apply(IEnumerable<Finding> findings, RunOptions options = null)
        {
            var report = new FixReport();
            // Null findings and those not marked Fixable are dropped before any routing; a null
            // sequence counts as empty.
            var fixable = (findings ?? Enumerable.Empty<Finding>()).Where(f => f != null && f.Fixable).ToList();
            if (fixable.Count == 0)
            {
                report.Notes.Add("Среди находок нет ни одной с готовым исправлением");
                return report;
            }

            BrasanixLog.Write("fix: к исправлению находок " + fixable.Count);

            // Где именно лежат находки. Находки из папки — не из живого документа и с путём
            // к файлу. Остальные делятся на проект и семейства по тому, найдены ли они
            // в документе семейства.
            var inProject = fixable.Where(f => !IsFromFolder(f) && f.Target?.InFamilyDocument != true).ToList();
            // Only an explicit InFamilyDocument of true sends a finding here; a null Target or an
            // unset flag puts it in the project group above.
            var inOpenFamilies = fixable.Where(f => !IsFromFolder(f) && (f.Target?.InFamilyDocument ?? false)).ToList();
            var inFiles = fixable.Where(IsFromFolder).ToList();

            // Null when no document is active; the project and family branches then skip their
            // findings with a note, while the folder branch never uses it.
            var doc = _uiApp.ActiveUIDocument?.Document;

            // Project, open families and folder files run in this order on one report, so counts
            // and notes accumulate across all three.
            if (inProject.Count > 0)
            {
                FixInProject(doc, inProject, report);
            }

            if (inOpenFamilies.Count > 0)
            {
                FixInFamilies(doc, inOpenFamilies, report, options);
            }

            if (inFiles.Count > 0)
            {
                FixInFolder(inFiles, report, options);
            }

            BrasanixLog.Write("fix: готово — " + report.Summary());
            return report;
        }

        /// <summary>Находки проекта исправляются в нём самом, без перезагрузки.</summary>
        private void FixInProject(Document doc, List<Finding> findings, FixReport report)
        {
            if (doc == null)
            {
                report.Skipped += findings.Count;
                report.Notes.Add("Нет открытого документа — находки проекта не исправлены");
                return;
            }

            // Project findings need a project; with a family document active they are all skipped
            // rather than applied to that family.
            if (doc.IsFamilyDocument)
            {
                report.Skipped += findings.Count;
                report.Notes.Add("Активно семейство, а не проект — находки проекта не исправлены");
                return;
            }

            ApplyIn(doc, findings, family: null, report);
        }

        /// <summary>
        /// Находки в семейства из проекта открывают эти семейства и перезагружают в проект.
        /// </summary>
        private void FixInFamilies(Document doc, List<Finding> findings, FixReport report, RunOptions options)
        {
            if (doc == null)
            {
                report.Skipped += findings.Count;
                report.Notes.Add("Нет открытого документа — находки в семействах не исправлены");
                return;
            }

            // Активный документ — само семейство (пользователь запустил проверку из него же).
            if (doc.IsFamilyDocument)
            {
                // Findings are applied straight into the active family; nothing is reloaded,
                // because there is no project document here to load into.
                ApplyIn(doc, findings, family: null, report);
                return;
            }

            var groups = findings.GroupBy(f => f.Target?.FamilyName ?? string.Empty)
                .Where(g => !string.IsNullOrEmpty(g.Key))
                .ToList();

            // Без имени нельзя ни найти семейство, ни показать пользователю, что случилось.
            int unnamed = findings.Count(f => string.IsNullOrEmpty(f.Target?.FamilyName));
            // Findings without a family name were left out of the groups above, so they are
            // counted as skipped here exactly once.
            if (unnamed > 0)
            {
                report.Skipped += unnamed;
                report.Notes.Add(string.Format("У {0} находок не указано семейство — исправить их негде", unnamed));
            }

            // Built once per call as a map from family name to Family in the project, used to find
            // what to open for each group.
            var families = FamilyIndex(doc);
            foreach (var group in groups)
            {
                // After cancellation the loop keeps going only to add each remaining group to
                // Skipped, so the totals still cover every finding.
                if (options?.Progress?.IsCanceled == true)
                {
                    report.Canceled = true;
                    report.Skipped += group.Count();
                    continue;
                }

                var familyName = group.Key;
                options?.Progress?.Report("Исправляю " + familyName, 0, 0);

                // A name that matches no family in the current project skips the whole group.
                if (!families.TryGetValue(familyName, out var family))
                {
                    report.Skipped += group.Count();
                    report.Notes.Add("Семейства «" + familyName + "» в проекте больше нет");
                    continue;
                }

                // Если семейство уже открыто пользователем, его нельзя закрывать:
                // закрытие разрушило бы его работу. Такой документ оставляем открытым.
                Document famDoc = null;
                var wasAlreadyOpen = false;
                try
                {
                    // A family document the user already has open is reused, and EditFamily is not
                    // called for it.
                    famDoc = FindOpenFamilyDocument(familyName);
                    wasAlreadyOpen = famDoc != null;
                    if (famDoc == null)
                    {
                        // EditFamily opens the project's family as a separate family document,
                        // which the finally block closes again.
                        famDoc = doc.EditFamily(family);
                    }

                    if (famDoc == null)
                    {
                        report.Skipped += group.Count();
                        report.Notes.Add("Семейство «" + familyName + "» не открылось");
                        continue;
                    }

                    // Reloads only when ApplyIn reports at least one fixed finding; otherwise the
                    // project keeps the version it already has loaded.
                    if (ApplyIn(famDoc, group.ToList(), family, report))
                    {
                        // Перезагружаем в проект, который породил проверку: так исправление
                        // попадает именно туда, где стоит экземпляр.
                        famDoc.LoadFamily(doc, new BrasanixFamilyLoadOptions(overwrite: true));
                        // Counted once per family, however many of its findings were fixed.
                        report.FamiliesReloaded++;
                        BrasanixLog.Write("fix: " + familyName + " перезагружено в проект");
                    }
                }
                catch (Exception e)
                {
                    report.Skipped += group.Count();
                    report.Notes.Add("Семейство «" + familyName + "»: " + e.Message);
                    BrasanixLog.Write("fix: " + familyName + " — сбой: " + e);
                }
                finally
                {
                    // Only documents opened here are closed, and without saving, since the
                    // corrected content already reached the project through LoadFamily. A
                    // user-opened document stays open with the applied changes in it.
                    if (famDoc != null && !wasAlreadyOpen)
                    {
                        try
                        {
                            famDoc.Close(false);
                        }
                        catch (Exception e)
                        {
                            BrasanixLog.Write("fix: " + familyName + " — не закрылось: " + e.Message);
                        }
                    }
                    else if (wasAlreadyOpen)
                    {
                        BrasanixLog.Write("fix: " + familyName + " было открыто пользователем — оставляю открытым");
                    }
                }
            }
        }

        /// <summary>
        /// Семейства из папки открываются по одному; исправленные копии пишутся в папку
        /// вывода. Поверх исходных файлов Brasanix не пишет.
        /// </summary>
        private void FixInFolder(List<Finding> findings, FixReport report, RunOptions options)
        {
            // Without an output folder no file from the folder is opened, and every such finding
            // is skipped.
            var outDir = options?.SaveFixedFamiliesTo;
            if (string.IsNullOrWhiteSpace(outDir))
            {
                report.Skipped += findings.Count;
                report.Notes.Add("Семейства проверялись из папки. Чтобы их исправить, укажи папку вывода "
                    + "(RunOptions.SaveFixedFamiliesTo) — поверх оригиналов Brasanix не пишет");
                return;
            }

            try
            {
                // Created up front, so that a bad path skips all folder findings once instead of
                // failing on each file.
                Directory.CreateDirectory(outDir);
            }
            catch (Exception e)
            {
                report.Skipped += findings.Count;
                report.Notes.Add("Папка вывода недоступна: " + e.Message);
                return;
            }

            // Target is non-null here because IsFromFolder only accepts findings whose target has
            // a DocumentPath; there is one group per source file.
            foreach (var group in findings.GroupBy(f => f.Target.DocumentPath))
            {
                if (options?.Progress?.IsCanceled == true)
                {
                    report.Canceled = true;
                    report.Skipped += group.Count();
                    continue;
                }

                var path = group.Key;
                var name = Path.GetFileNameWithoutExtension(path);
                options?.Progress?.Report("Исправляю " + name, 0, 0);

                // The file can be gone by the time the fix runs; its whole group is then skipped.
                if (!File.Exists(path))
                {
                    report.Skipped += group.Count();
                    report.Notes.Add("Файла больше нет: " + path);
                    continue;
                }

                Document famDoc = null;
                try
                {
                    famDoc = _uiApp.Application.OpenDocumentFile(path);
                    if (ApplyIn(famDoc, group.ToList(), family: null, report))
                    {
                        // The copy keeps the source file name: lib\Door.rfa with the output folder
                        // out is saved as out\Door.rfa, replacing any earlier copy there.
                        var target = Path.Combine(outDir, Path.GetFileName(path));
                        famDoc.SaveAs(target, new SaveAsOptions { OverwriteExistingFile = true });
                        report.FilesSaved++;
                        BrasanixLog.Write("fix: " + name + " сохранено как " + target);
                    }
                }
                catch (Exception e)
                {
                    report.Skipped += group.Count();
                    report.Notes.Add("Файл «" + name + "»: " + e.Message);
                    BrasanixLog.Write("fix: " + path + " — сбой: " + e);
                }
                finally
                {
                    try
                    {
                        // Always closed without saving, so the source file stays as it was; the
                        // fixed version exists only as the SaveAs copy.
                        famDoc?.Close(false);
                    }
                    catch (Exception e)
                    {
                        BrasanixLog.Write("fix: " + name + " — не закрылось: " + e.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Применяет находки одного документа. Каждое исправление — своей транзакцией:
        /// упавшее не роняет остальные и не оставляет недозаписанного.
        /// </summary>
        /// <returns>Были ли сделанные изменения.</returns>
        private bool ApplyIn(Document doc, List<Finding> findings, Family family, FixReport report)
        {
            // Becomes true once any fix reports at least one fixed finding in this document;
            // callers use it to decide whether to reload or save.
            var changed = false;
            // One pass per fix id: a single instance of that fix handles all of its findings in
            // this document.
            foreach (var wanted in findings.GroupBy(f => f.FixId))
            {
                // An id with no registered fix skips all of its findings.
                var registered = BrasanixRegistry.FindFix(wanted.Key);
                if (registered == null)
                {
                    report.Skipped += wanted.Count();
                    report.Notes.Add("Исправления «" + wanted.Key + "» нет в реестре");
                    continue;
                }

                IBrasanixFix fix;
                try
                {
                    // A new instance is made per fix id and document, so no instance state carries
                    // over between documents.
                    fix = registered.Create();
                }
                catch (Exception e)
                {
                    report.Skipped += wanted.Count();
                    report.FailedFixes++;
                    report.Notes.Add(registered.Meta.Title + ": не создалось — " + e.Message);
                    BrasanixLog.Write("fix " + wanted.Key + ": не создалось: " + e);
                    continue;
                }

                // Только те находки, что исправление принимает. Остальные отсеивает само
                // исправление — через CanFix, чтобы не смешивать свои находки с чужими.
                var mine = new List<Finding>();
                // Each finding is asked separately; a refusal or an exception in CanFix counts
                // only that finding as skipped.
                foreach (var f in wanted)
                {
                    try
                    {
                        if (fix.CanFix(f))
                        {
                            mine.Add(f);
                        }
                        else
                        {
                            report.Skipped++;
                        }
                    }
                    catch (Exception e)
                    {
                        report.Skipped++;
                        BrasanixLog.Write("fix " + wanted.Key + ": CanFix упал: " + e.Message);
                    }
                }

                // When nothing is accepted, the fix is not run and no transaction is opened.
                if (mine.Count == 0)
                {
                    continue;
                }

                // The context carries only the accepted findings and the project's Family element
                // for families edited from a project; that element is null for the project, the
                // active family and folder files.
                var ctx = new FixContext(registered.Meta, doc, _uiApp, mine, family);
                // Meta.Transactional decides whether the runner wraps the call in a transaction or
                // leaves document changes to the fix itself.
                var outcome = registered.Meta.Transactional
                    ? RunTransactional(doc, registered, fix, ctx, report)
                    : RunBare(registered, fix, ctx, report);

                // Null means the fix threw, and the runner has already recorded its counts and
                // note.
                if (outcome == null)
                {
                    continue;
                }

                // Counts come from the fix's own outcome, so a fix can report fewer fixed findings
                // than it was given and the rest as skipped.
                report.Fixed += outcome.Fixed;
                report.Skipped += outcome.Skipped;
                if (outcome.Fixed > 0)
                {
                    changed = true;
                }

                if (!string.IsNullOrEmpty(outcome.Message))
                {
                    report.Notes.Add(registered.Meta.Title + ": " + outcome.Message);
                }

                BrasanixLog.Write("fix " + registered.Meta.Id + " в " + RevitHelpers.SafeTitle(doc) + ": " + outcome);
            }

            return changed;
        }

        /// <summary>
        /// Исправление внутри транзакции. Упало — транзакция откатывается целиком: исправление
        /// не должно оставлять половину себя в проекте.
        /// </summary>
        private static FixOutcome RunTransactional(Document doc, RegisteredFix registered, IBrasanixFix fix,
                                                   FixContext ctx, FixReport report)
        {
            using (var trans = RevitHelpers.StartTransaction(doc, registered.Meta.Title))
            {
                try
                {
                    // A fix that returns null is treated as FixOutcome.Nothing().
                    var outcome = fix.Apply(ctx) ?? FixOutcome.Nothing();
                    // A fix that is given 3 findings and returns Fixed = 0 is rolled back, yet its
                    // outcome is still returned, so ApplyIn adds whatever Skipped count and
                    // message it carries; only Failed also adds to FailedFixes.
                    if (outcome.Failed || outcome.Fixed == 0)
                    {
                        // Отказ или ничего не исправлено — откатываем, чтобы не оставить
                        // частичных изменений.
                        trans.RollBack();
                        if (outcome.Failed)
                        {
                            report.FailedFixes++;
                        }
                        return outcome;
                    }

                    trans.Commit();
                    return outcome;
                }
                catch (Exception e)
                {
                    try
                    {
                        // A failing RollBack is ignored, so the original exception is the one
                        // reported.
                        trans.RollBack();
                    }
                    catch
                    {
                    }

                    report.FailedFixes++;
                    // Every accepted finding counts as skipped, since none of the fix's changes
                    // remain.
                    report.Skipped += ctx.Findings.Count;
                    report.Notes.Add(registered.Meta.Title + ": упало, изменения откачены — " + e.Message);
                    BrasanixLog.Write("fix " + registered.Meta.Id + " УПАЛО: " + e);
                    return null;
                }
            }
        }

        /// <summary>
        /// Исправление вне транзакции — для тех, что открывают свои документы или пишут файлы
        /// сами. Статус Failed отдаёт само исправление; если оно упало, фиксируем сбой здесь.
        /// </summary>
        private static FixOutcome RunBare(RegisteredFix registered, IBrasanixFix fix, FixContext ctx, FixReport report)
        {
            // No transaction is opened here, so whatever the fix changed before throwing stays as
            // it left it.
            try
            {
                return fix.Apply(ctx) ?? FixOutcome.Nothing();
            }
            catch (Exception e)
            {
                report.FailedFixes++;
                report.Skipped += ctx.Findings.Count;
                report.Notes.Add(registered.Meta.Title + ": упало — " + e.Message);
                BrasanixLog.Write("fix " + registered.Meta.Id + " УПАЛО: " + e);
                return null;
            }
        }

        private static Dictionary<string, Family> FamilyIndex(Document doc)
        {
            // Keys compare with the current culture; when two families give the same name, the one
            // found later wins, and families whose name comes back empty are left out.
            var index = new Dictionary<string, Family>(StringComparer.CurrentCulture);
            foreach (var element in new FilteredElementCollector(doc).OfClass(typeof(Family)))
            {
                if (element is Family family)
                {
                    var name = RevitHelpers.SafeName(family);
                    if (!string.IsNullOrEmpty(name))
                    {
                        index[name] = family;
                    }
                }
            }
            return index;
        }

        /// <summary>
        /// Документ семейства, которое пользователь уже открыл сам. Его ведёт пользователь,
        /// и закрывать за ним Brasanix не станет.
        /// </summary>
        private Document FindOpenFamilyDocument(string familyName)
        {
            try
            {
                // Walks every document open in the application, projects included; only family
                // documents are compared.
                foreach (Document d in _uiApp.Application.Documents)
                {
                    if (d != null && d.IsFamilyDocument)
                    {
                        var owner = d.OwnerFamily;
                        // Compares the owner family's name by exact string equality and returns
                        // the first match.
                        if (owner != null && RevitHelpers.SafeName(owner) == familyName)
                        {
                            return d;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // A failure while walking the documents is logged and treated as "not open", which
                // leads the caller to EditFamily.
                BrasanixLog.Write("fix: обход открытых документов: " + e.Message);
            }

            return null;
        }

        /// <summary>Находка из файла папки: не из живого документа и с путём к файлу.</summary>
        internal static bool IsFromFolder(Finding f)
        {
            // Live true gives false; Live false or unset with a DocumentPath gives true; a null
            // Target gives false, since both checks then read null.
            if (f.Target?.Live != true)
            {
                return f.Target?.DocumentPath != null;
            }

            return false;
        }
    }
}
