/*
 * Base for a command that applies one registered fix from start to end. It finds the checks that
 * name this fix, runs them through AutotestUi, offers the user the findings tagged with this fix
 * id, and passes the chosen ones to FixRunner. Subclasses must supply Apply, and may override
 * CanFix, Configure, Pick and ActionTitle to shape the run and the picking window. Results and
 * expected errors are shown in a task dialog. Unexpected exceptions are logged and reported to
 * Revit as Failed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Brasanix.Core.Ui;

namespace Brasanix.Core
{
    /// <summary>
    /// Экран исправления: быстрые проверки → список находок → сделать.
    /// </summary>
    public abstract class BrasanixFixCommand : IExternalCommand, IBrasanixFix
    {
        /// <summary>Исправить <see cref="Finding"/>, которые видели проверки.</summary>
        public abstract FixOutcome Apply(FixContext ctx);

        /// <summary>
        /// The default accepts every finding.
        /// </summary>
        public virtual bool CanFix(Finding finding) => true;

        /// <summary>
        /// Настройка прогона. По умолчанию зовутся проверки, которые ссылаются на это исправление.
        /// </summary>
        protected virtual void Configure(RunOptions options)
        {
        }

        /// <summary>
        /// Окно выбора. Пустой или отменённый выбор значит «ничего не делать».
        /// </summary>
        protected virtual List<Finding> Pick(BrasanixFixAttribute meta, List<Finding> mine, UIApplication uiApp)
            => ToolWindow.Pick(meta.Title, meta.Description, ActionTitle(meta), mine, uiApp);

        /// <summary>
        /// By default the action button is labelled with the fix title.
        /// </summary>
        protected virtual string ActionTitle(BrasanixFixAttribute meta) => meta.Title;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // The attribute is read from the runtime type, and it is declared with Inherited =
            // false. A subclass must therefore carry it itself; one on a base class is not found.
            var meta = GetType().GetCustomAttribute<BrasanixFixAttribute>();
            if (meta == null)
            {
                message = "У класса " + GetType().FullName + " нет атрибута [BrasanixFix]. " +
                          "Без него исправление не зарегистрировано и связка не работает.";
                BrasanixLog.Write("fix-command: " + message);
                return Result.Failed;
            }

            // This is called before the application and the checks are examined, so it runs even
            // when the command is later cancelled or fails.
            BrasanixUsage.Hit(meta.Id);

            var uiApp = commandData?.Application;
            if (uiApp == null)
            {
                return Result.Failed;
            }

            var checks = BrasanixRegistry.ChecksForFix(meta.Id);
            // With no check pointing at this fix there is nothing to take work from. The user is
            // told which Fix value a check needs, and the command counts as cancelled, not failed.
            if (checks.Count == 0)
            {
                Say(meta.Title, "На это исправление не ссылается ни одна проверка, поэтому само " +
                                "найти себе работу оно не может.\n\nЧтобы связка заработала, у проверки " +
                                "должно быть Fix = \"" + meta.Id + "\".");
                return Result.Cancelled;
            }

            // The run is limited to the ids of the referencing checks. Configure can still change
            // these options, and the same object later goes to FixRunner.
            var options = new RunOptions { CheckIds = checks.Select(c => c.Meta.Id).ToList() };
            try
            {
                Configure(options);

                var report = AutotestUi.Run(uiApp, options, meta.Title);
                // A null report is treated as the user backing out of the run.
                if (report == null)
                {
                    return Result.Cancelled;
                }

                // Only findings whose FixId equals this fix's id are offered. Findings that the
                // same checks aimed at other fixes are dropped.
                var mine = report.Findings.Where(f => f.FixId == meta.Id).ToList();
                var chosen = Pick(meta, mine, uiApp);
                // A null or empty choice means do nothing, which Pick also uses for a cancelled
                // window.
                if (chosen == null || chosen.Count == 0)
                {
                    return Result.Cancelled;
                }

                var outcome = new FixRunner(uiApp).Apply(chosen, options);
                var text = outcome.Summary();
                if (outcome.Notes.Count > 0)
                {
                    // Notes are de-duplicated and capped at twelve lines. For example, 20 notes
                    // with 15 distinct texts show only the first 12 distinct ones.
                    text += "\n\n" + string.Join("\n", outcome.Notes.Distinct().Take(12));
                }
                Say(meta.Title, text);
                return Result.Succeeded;
            }
            catch (BrasanixRunException exception)
            {
                // BrasanixRunException is an expected stop, such as no document or no checks. Its
                // message is shown as is and the command counts as cancelled.
                Say(meta.Title, exception.Message);
                return Result.Cancelled;
            }
            catch (Exception exception)
            {
                // Any other exception is logged in full, and its message goes back through the ref
                // parameter so that Revit reports the failure.
                BrasanixLog.Write($"fix-command {meta.Id} УПАЛО: {exception}");
                message = exception.Message;
                return Result.Failed;
            }
        }

        private static void Say(string title, string text)
            => new TaskDialog("Brasanix · " + title) { MainInstruction = title, MainContent = text }.Show();
    }
}
