/*
 * Runs registered checks against one target and collects findings, failures and per-check timings
 * into a CheckReport. Run resolves the checks and splits them by scope into project-level and
 * family-level lists. It then either walks .rfa files in a folder or works on the active document;
 * for a project that also means opening each eligible loaded family. Every path ends in RunChecks,
 * which tags findings with their source and runs document-changing checks inside a transaction
 * that is always rolled back. Family documents opened here are closed without saving, and ones the
 * user already had open are left alone.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Brasanix.Core
{
    /// <summary>
    /// Прогон проверок: по активному документу, его семействам или папке с файлами семейств.
    ///
    /// Семейные документы, открытые прогоном, им же и закрываются.
    /// </summary>
    public sealed class CheckRunner
    {
        /// <summary>
        /// Used for the active document, the list of open documents and opening family files.
        /// </summary>
        private readonly UIApplication _uiApp;

        public CheckRunner(UIApplication uiApp)
        {
            // A null application is rejected at once, so every other member can use the field
            // without checking it.
            _uiApp = uiApp ?? throw new ArgumentNullException(nameof(uiApp));
        }

        public CheckReport Run()
            => Run(new RunOptions());

        public CheckReport Run(RunOptions options)
        {
            // A null options object is replaced by a fresh RunOptions, and later steps read it
            // without further null checks.
            options = options ?? new RunOptions();

            var selected = Resolve(options.CheckIds);
            // An empty list means the registry has no matching checks, whether because modules
            // failed to load or because every requested id was unknown. The run stops with a
            // pointer to the log.
            if (selected.Count == 0)
            {
                throw new BrasanixRunException("Ни одной проверки не найдено. Модули с проверками не загрузились — смотри " + BrasanixPaths.LogFile);
            }

            var report = new CheckReport
            {
                Target = options.Describe(),
                ChecksRun = selected.Count,
            };
            // Keyed by check id. A check that runs on many families adds up its total milliseconds
            // here.
            var timings = new Dictionary<string, long>();
            // Scope decides the path. A check whose scope is neither Project nor FamilyDocument
            // lands in neither list and never runs.
            var inProject = selected.Where(c => c.Meta.Scope == CheckScope.Project).ToList();
            var inFamilies = selected.Where(c => c.Meta.Scope == CheckScope.FamilyDocument).ToList();

            BrasanixLog.Write($"run: старт — {options.Describe()}, проверок {selected.Count} " +
                           $"(по проекту {inProject.Count}, по семействам {inFamilies.Count})");

            if (options.Target == RunTarget.FamilyFolder)
            {
                // Folder mode runs only family-level checks, and the project-level ones are just
                // logged as skipped.
                RunFolder(options, inFamilies, inProject, report, timings);
            }
            else
            {
                RunActiveDocument(options, inProject, inFamilies, report, timings);
            }

            // The finish time is set only after every document has been processed and closed.
            // Timings are copied afterwards so that the report holds the sums.
            report.Finished = DateTime.Now;
            foreach (var pair in timings)
            {
                report.Timings[pair.Key] = pair.Value;
            }
            LogTimings(timings);
            BrasanixLog.Write("run: готово — " + report.Summary());
            return report;
        }

        // ---------------------------------------------------------------
        // Выбор проверок
        // ---------------------------------------------------------------

        private static List<RegisteredCheck> Resolve(List<string> checkIds)
        {
            // No explicit ids means the registry's default set, taken in the order the registry
            // returns it.
            if (checkIds == null || checkIds.Count == 0)
            {
                return BrasanixRegistry.DefaultChecks.ToList();
            }

            var result = new List<RegisteredCheck>();
            foreach (var id in checkIds)
            {
                var found = BrasanixRegistry.FindCheck(id);
                if (found == null)
                {
                    BrasanixLog.Write("run: проверки " + id + " нет в реестре, пропуск");
                    continue;
                }
                result.Add(found);
            }
            // Explicit ids are sorted by Meta.Order, so the order of the caller's list does not
            // matter. OrderBy is stable, so checks with equal Order keep the requested order.
            return result.OrderBy(c => c.Meta.Order).ToList();
        }

        // ---------------------------------------------------------------
        // Активный документ: проект и так активен, семейство открывается само
        // ---------------------------------------------------------------

        private void RunActiveDocument(RunOptions options, List<RegisteredCheck> projectChecks,
                                       List<RegisteredCheck> familyChecks, CheckReport report,
                                       Dictionary<string, long> timings)
        {
            var doc = _uiApp.ActiveUIDocument?.Document;
            if (doc == null)
            {
                throw new BrasanixRunException("Нет открытого документа. Открой проект или семейство.");
            }

            // The label says whether a family or a project was checked, followed by its title.
            report.Target = (doc.IsFamilyDocument ? "семейство " : "проект ") + RevitHelpers.SafeTitle(doc);

            if (doc.IsFamilyDocument)
            {
                // The name comes from the owning family and falls back to the document title when
                // it is empty. It is used for progress and for the findings.
                var name = RevitHelpers.SafeName(doc.OwnerFamily);
                if (string.IsNullOrEmpty(name))
                {
                    name = RevitHelpers.SafeTitle(doc);
                }
                // The active family is a single progress step, reported as 0 of 1.
                options.Progress?.Report("Проверка " + name, 0, 1);
                // The active family runs live and may run changing checks when it is writable. Its
                // category filters the family-level checks. A path is attached only when the
                // family has been saved to a file, and no Family element is passed.
                RunChecks(familyChecks.Where(c => Applies(c, doc.OwnerFamily?.FamilyCategory)).ToList(),
                          doc, null, name, report, timings,
                          string.IsNullOrEmpty(doc.PathName) ? null : doc.PathName,
                          live: true, allowMutating: !doc.IsReadOnly, progress: options.Progress);
                // The active family counts as one opened family, although this code did not open
                // it.
                report.FamiliesOpened = 1;

                // Проверки по проекту в документе семейства не запускаются.
                if (projectChecks.Count > 0)
                {
                    BrasanixLog.Write($"run: активно семейство, проверок по проекту пропущено {projectChecks.Count}");
                }
                return;
            }

            if (projectChecks.Count > 0)
            {
                // A total of 0 is passed for the project step, since it has no per-item count.
                options.Progress?.Report("Проверки по проекту", 0, 0);
                RunChecks(projectChecks, doc, null, null, report, timings, live: true,
                          allowMutating: !doc.IsReadOnly, progress: options.Progress);
            }

            if (familyChecks.Count == 0)
            {
                return;
            }

            // Only families at least one selected family check applies to are returned, after the
            // filter and the MaxFamilies limit.
            var families = SelectFamilies(doc, familyChecks, options, report);
            if (families.Count == 0)
            {
                BrasanixLog.Write("run: подходящих семейств не нашлось");
                return;
            }

            BrasanixLog.Write($"run: открываю семейств {families.Count}");
            for (var index = 0; index < families.Count; index++)
            {
                // Cancellation is checked between families, so a family already in progress always
                // finishes. The report is marked Canceled, and the families already done stay in
                // it.
                if (options.Progress?.IsCanceled == true)
                {
                    report.Canceled = true;
                    BrasanixLog.Write($"run: прервано пользователем на {index} из {families.Count}");
                    return;
                }
                var family = families[index];
                var name = RevitHelpers.SafeName(family);
                options.Progress?.Report(name, index, families.Count);
                // Each family is opened, checked and closed inside InFamilyDocument. That method
                // catches its own errors, so one broken family does not stop the loop.
                InFamilyDocument(doc, family, name, familyChecks, report, timings);
            }
        }

        /// <summary>
        /// Открывает одно семейство и прогоняет по нему уровневые проверки.
        ///
        /// Если семейство уже открыто пользователем, второй раз не открываем — берём как
        /// есть и не закрываем.
        /// </summary>
        private void InFamilyDocument(Document projectDoc, Family family, string name,
                                       List<RegisteredCheck> familyChecks, CheckReport report,
                                       Dictionary<string, long> timings)
        {
            Document familyDoc = null;
            var alreadyOpen = false;
            try
            {
                // An open family document with the same name is reused before EditFamily is tried.
                // This avoids opening the family a second time and keeps the user's document from
                // being closed.
                familyDoc = FindOpenFamilyDocument(name);
                alreadyOpen = familyDoc != null;
                if (familyDoc == null)
                {
                    // EditFamily opens the family from the project as a separate family document.
                    familyDoc = projectDoc.EditFamily(family);
                }
                if (familyDoc == null)
                {
                    // A null result counts as skipped. The finally block then has nothing to
                    // close.
                    report.FamiliesSkipped++;
                    BrasanixLog.Write("run: " + name + " — EditFamily вернул null, пропуск");
                    return;
                }
                // Reused documents are counted as opened too.
                report.FamiliesOpened++;

                var applicable = familyChecks.Where(c => Applies(c, family.FamilyCategory)).ToList();
                // Family documents run with live false and allowMutating left false, so changing
                // checks are skipped here. The Family element is passed for checks that need it.
                RunChecks(applicable, familyDoc, family, name, report, timings, live: false);
            }
            catch (Exception exception)
            {
                // RunChecks catches errors from individual checks, so what arrives here comes from
                // finding or opening the family. It is recorded under the runner.edit-family id
                // with the family name.
                report.FamiliesSkipped++;
                report.Failures.Add(new CheckFailure
                {
                    CheckId = "runner.edit-family",
                    DocumentTitle = name,
                    Error = exception.Message,
                });
                BrasanixLog.Write("run: " + name + " — не открылось: " + exception.Message);
            }
            finally
            {
                // Only documents opened here are closed, always without saving. A close error is
                // logged and swallowed so that the loop over families goes on.
                if (familyDoc != null && !alreadyOpen)
                {
                    try
                    {
                        familyDoc.Close(false);
                    }
                    catch (Exception exception)
                    {
                        BrasanixLog.Write("run: " + name + " — не закрылось: " + exception.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Ищет среди всех открытых документов семейство с данным именем.
        /// </summary>
        private Document FindOpenFamilyDocument(string familyName)
        {
            try
            {
                // The first family document whose owner family name equals familyName exactly
                // wins. The comparison is ordinal and case-sensitive string equality.
                foreach (Document document in _uiApp.Application.Documents)
                {
                    if (document == null || !document.IsFamilyDocument)
                    {
                        continue;
                    }
                    var owner = document.OwnerFamily;
                    if (owner == null || RevitHelpers.SafeName(owner) != familyName)
                    {
                        continue;
                    }
                    BrasanixLog.Write("run: " + familyName + " уже открыто пользователем, беру как есть");
                    return document;
                }
            }
            catch (Exception exception)
            {
                // Ошибка обхода не останавливает прогон: пишем и идём обычным путём.
                BrasanixLog.Write("run: обход открытых документов: " + exception.Message);
            }
            // Null also comes back when the scan throws, which sends the caller to EditFamily.
            return null;
        }

        private static List<Family> SelectFamilies(Document doc, List<RegisteredCheck> familyChecks,
                                                   RunOptions options, CheckReport report)
        {
            var result = new List<Family>();
            // Every Family element in the project is considered. Each one rejected by the rules
            // below adds one to FamiliesSkipped.
            var collector = new FilteredElementCollector(doc).OfClass(typeof(Family));
            foreach (Element element in collector)
            {
                if (!(element is Family family))
                {
                    continue;
                }
                // In-place and non-editable families are not opened.
                if (family.IsInPlace || !family.IsEditable)
                {
                    report.FamiliesSkipped++;
                    continue;
                }
                // A family is skipped when none of the selected family checks applies to its
                // category.
                if (!familyChecks.Any(c => Applies(c, family.FamilyCategory)))
                {
                    report.FamiliesSkipped++;
                    continue;
                }
                // FamilyFilter is an optional caller predicate, and null means no filter.
                if (options.FamilyFilter != null && !options.FamilyFilter(family))
                {
                    report.FamiliesSkipped++;
                    continue;
                }
                result.Add(family);
            }
            // Sorting by name in the current culture makes the MaxFamilies cut a predictable
            // alphabetical slice. For example, 300 families with MaxFamilies 50 opens the first 50
            // by name.
            result = result.OrderBy(RevitHelpers.SafeName, StringComparer.CurrentCulture).ToList();

            // MaxFamilies of zero or less means no limit. Families cut off by the limit are only
            // logged and are not added to FamiliesSkipped.
            if (options.MaxFamilies > 0 && result.Count > options.MaxFamilies)
            {
                BrasanixLog.Write($"run: семейств {result.Count}, беру первые {options.MaxFamilies} " +
                               "по настройке MaxFamilies");
                result = result.Take(options.MaxFamilies).ToList();
            }
            return result;
        }

        // ---------------------------------------------------------------
        // Папка с файлами семейств
        // ---------------------------------------------------------------

        private void RunFolder(RunOptions options, List<RegisteredCheck> familyChecks,
                               List<RegisteredCheck> projectChecks, CheckReport report,
                               Dictionary<string, long> timings)
        {
            // A missing, blank or nonexistent folder stops the run before any file is touched.
            if (string.IsNullOrWhiteSpace(options.FolderPath) || !Directory.Exists(options.FolderPath))
            {
                throw new BrasanixRunException("Папки не существует: " + (options.FolderPath ?? "—"));
            }
            // Family files can only take family-level checks, so a selection without them cannot
            // do anything in folder mode.
            if (familyChecks.Count == 0)
            {
                throw new BrasanixRunException("Для папки с семействами нужны проверки уровня семейства " +
                                             "(CheckScope.FamilyDocument). Выбранные проверки смотрят проект.");
            }
            if (projectChecks.Count > 0)
            {
                BrasanixLog.Write($"run: режим папки, проверок по проекту пропущено {projectChecks.Count}");
            }

            var mode = options.IncludeSubfolders ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            // Paths are sorted in the current culture, so file order and the MaxFamilies cut are
            // repeatable.
            var files = Directory.GetFiles(options.FolderPath, "*.rfa", mode)
                                 .OrderBy(f => f, StringComparer.CurrentCulture)
                                 .ToList();
            // Backup copies are removed before the limit is applied, so MaxFamilies counts only
            // real family files.
            files = files.Where(f => !IsBackup(f)).ToList();
            if (options.MaxFamilies > 0 && files.Count > options.MaxFamilies)
            {
                files = files.Take(options.MaxFamilies).ToList();
            }
            if (files.Count == 0)
            {
                // This also fires when the folder holds only backups. For example, a folder with
                // just Door.0001.rfa leaves no files.
                throw new BrasanixRunException("В папке нет файлов .rfa: " + options.FolderPath);
            }

            BrasanixLog.Write($"run: файлов .rfa {files.Count}");
            for (var index = 0; index < files.Count; index++)
            {
                // Cancellation is checked before each file, and files already checked stay in the
                // report.
                if (options.Progress?.IsCanceled == true)
                {
                    report.Canceled = true;
                    return;
                }
                var path = files[index];
                var name = System.IO.Path.GetFileNameWithoutExtension(path);
                options.Progress?.Report(name, index, files.Count);

                Document doc = null;
                try
                {
                    // A file that opens but is not a family is counted as skipped. The continue
                    // still passes through finally, so the document is closed.
                    doc = _uiApp.Application.OpenDocumentFile(path);
                    if (doc == null || !doc.IsFamilyDocument)
                    {
                        BrasanixLog.Write("run: " + name + " — не документ семейства, пропуск");
                        report.FamiliesSkipped++;
                        continue;
                    }
                    report.FamiliesOpened++;

                    var applicable = familyChecks.Where(c => Applies(c, doc.OwnerFamily?.FamilyCategory)).ToList();
                    // The file path is passed so that each finding records the file it came from.
                    // No Family element exists here, so null is passed.
                    RunChecks(applicable, doc, null, name, report, timings, path, live: false);
                }
                catch (Exception exception)
                {
                    // Open failures are recorded under the runner.open-file id with the file name.
                    report.FamiliesSkipped++;
                    report.Failures.Add(new CheckFailure
                    {
                        CheckId = "runner.open-file",
                        DocumentTitle = name,
                        Error = exception.Message,
                    });
                    BrasanixLog.Write("run: " + path + " — не открылось: " + exception.Message);
                }
                finally
                {
                    // Every document opened from the folder is closed without saving, and close
                    // errors are only logged.
                    if (doc != null)
                    {
                        try
                        {
                            doc.Close(false);
                        }
                        catch (Exception exception)
                        {
                            BrasanixLog.Write("run: " + name + " — не закрылось: " + exception.Message);
                        }
                    }
                }
            }
        }

        private static bool IsBackup(string path)
        {
            // Резервные копии имеют вид Family.0001.rfa — суффикс «.NNNN» из четырёх цифр
            // перед расширением. Такие файлы пропускаются.
            var name = Path.GetFileNameWithoutExtension(path) ?? string.Empty;
            // The name is split at the last dot. No dot, or a dot at the very end, means it is not
            // a backup.
            var dot = name.LastIndexOf('.');
            if (dot < 0 || dot == name.Length - 1)
            {
                return false;
            }
            var suffix = name.Substring(dot + 1);
            // Only exactly four digits count. For example, Door.0001 gives true, while Door.12345
            // and Door.v2 give false.
            return suffix.Length == 4 && suffix.All(char.IsDigit);
        }

        // ---------------------------------------------------------------
        // Запуск проверок над документом
        // ---------------------------------------------------------------

        private void RunChecks(List<RegisteredCheck> checks, Document doc, Family family,
                               string familyName, CheckReport report, Dictionary<string, long> timings,
                               string documentPath = null, bool live = false, bool allowMutating = false,
                               IRunProgress progress = null)
        {
            // The title is read once per document and used for log lines and failure records.
            var title = RevitHelpers.SafeTitle(doc);
            foreach (var registered in checks)
            {
                // Checks that change the document run only when allowMutating is set. Among the
                // callers, that happens only for the active document when it is not read-only.
                if (registered.Meta.ChangesDocument && !allowMutating)
                {
                    BrasanixLog.Write($"check {registered.Meta.Id}: пропущена на {title} — " +
                                   "меняющие проверки идут только по активному документу");
                    continue;
                }

                var sw = Stopwatch.StartNew();
                // The count before the check is used later to log how many findings it added.
                var before = report.Findings.Count;
                try
                {
                    // Findings go into a local list first. If the check throws, whatever it had
                    // found is dropped, and none of it reaches the report.
                    var found = new List<Finding>();
                    var ctx = new CheckContext(registered.Meta, found, doc, _uiApp, family, familyName, progress);

                    if (registered.Meta.ChangesDocument)
                    {
                        // Changing checks run through RunMutating, inside a rolled-back
                        // transaction. Other checks get a new instance created here for each
                        // document.
                        RunMutating(registered, ctx, doc);
                    }
                    else
                    {
                        var instance = registered.Create();
                        instance.Run(ctx);
                    }

                    // Источник прогона вешается на каждую находку, чтобы исправление
                    // потом ушло в тот же файл.
                    foreach (var finding in found)
                    {
                        // Findings without a Target get no source information.
                        if (finding.Target == null)
                        {
                            continue;
                        }
                        // The path fills in only a missing DocumentPath, so a path the check set
                        // itself is kept.
                        if (documentPath != null && finding.Target.DocumentPath == null)
                        {
                            finding.Target.DocumentPath = documentPath;
                        }
                        // Live is always overwritten: true for the active document, false for
                        // documents opened by the runner.
                        finding.Target.Live = live;
                    }
                    report.Findings.AddRange(found);
                }
                catch (Exception exception)
                {
                    // A failing check is recorded with the document title, and the loop goes on to
                    // the next check.
                    report.Failures.Add(new CheckFailure
                    {
                        CheckId = registered.Meta.Id,
                        DocumentTitle = title,
                        Error = exception.Message,
                    });
                    BrasanixLog.Write($"check {registered.Meta.Id} УПАЛА на {title}: {exception}");
                }
                finally
                {
                    sw.Stop();
                    // Time is added in finally, so failed checks count toward the totals too.
                    Accumulate(timings, registered.Meta.Id, sw.ElapsedMilliseconds);
                }

                // The count is zero after a failure, because the local findings were never added.
                var added = report.Findings.Count - before;
                if (added > 0)
                {
                    BrasanixLog.Write($"check {registered.Meta.Id}: находок {added} в {title}");
                }
            }
        }

        /// <summary>
        /// Меняющая проверка идёт в транзакции, которую после неё откатывают.
        /// </summary>
        private static void RunMutating(RegisteredCheck registered, CheckContext ctx, Document doc)
        {
            // A second read-only guard, because RunMutating itself checks the document rather than
            // relying on the caller.
            if (doc.IsReadOnly)
            {
                BrasanixLog.Write("check " + registered.Meta.Id + ": документ только для чтения, пропуск");
                return;
            }

            // Создание до транзакции: если оно бросит, транзакция не успеет открыться.
            var instance = registered.Create();
            using (var transaction = new Transaction(doc, "Brasanix: проверка " + registered.Meta.Id))
            {
                // If the transaction fails to start, the check is skipped without running and
                // without being recorded as a failure.
                var status = transaction.Start();
                if (status != TransactionStatus.Started)
                {
                    BrasanixLog.Write("check " + registered.Meta.Id + ": транзакция не открылась, пропуск");
                    return;
                }
                try
                {
                    // An exception from the check still reaches RunChecks, and the rollback in
                    // finally runs first.
                    instance.Run(ctx);
                }
                finally
                {
                    try
                    {
                        // Rolling back undoes everything the check changed, even when it
                        // succeeded. Only its findings survive.
                        transaction.RollBack();
                    }
                    catch (Exception exception)
                    {
                        // A failed rollback is logged and swallowed. If the check had thrown, its
                        // own exception still propagates.
                        BrasanixLog.Write($"check {registered.Meta.Id}: ОТКАТ НЕ УДАЛСЯ: {exception}");
                    }
                }
            }
        }

        private static bool Applies(RegisteredCheck check, Category category)
        {
            var categories = check.Meta.Categories;
            // A check with no categories applies to every family, whatever its category.
            if (categories == null || categories.Length == 0)
            {
                return true;
            }
            var built = RevitHelpers.BuiltInOf(category);
            // A category that maps to INVALID never matches a check that lists categories.
            return built != BuiltInCategory.INVALID && categories.Contains(built);
        }

        private static void Accumulate(Dictionary<string, long> timings, string id, long ms)
        {
            // A missing id leaves current at 0. For example, 120 ms and then 80 ms give 200.
            timings.TryGetValue(id, out var current);
            timings[id] = current + ms;
        }

        private static void LogTimings(Dictionary<string, long> timings)
        {
            // Only checks with a total of 500 ms or more are listed, slowest first and at most
            // five, for example "a 1200 мс, b 650 мс". Nothing is logged when none qualify.
            var slow = timings.Where(t => t.Value >= 500).OrderByDescending(t => t.Value).Take(5)
                              .Select(t => $"{t.Key} {t.Value} мс");
            var text = string.Join(", ", slow);
            if (!string.IsNullOrEmpty(text))
            {
                BrasanixLog.Write("run: медленные проверки — " + text);
            }
        }
    }
}
