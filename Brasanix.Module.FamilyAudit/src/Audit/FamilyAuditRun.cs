/*
 * Starts a family audit from the ribbon: it registers this assembly's checks, answers a missing
 * document or a project with a dialog, and otherwise opens the audit window with a runner and a
 * stats provider. Each time it runs, the runner builds its options from AuditSettings.Current, so
 * settings saved between runs apply to the next run. After each run it rewrites finding severities
 * from the manual overrides.
 */
using System;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Brasanix.Core;
using Brasanix.Module.FamilyAudit.Ui;

namespace Brasanix.Module.FamilyAudit.Audit;

/// <summary>
/// Точка входа ленты в проверку семейства.
/// Проверки реестра грузятся явно из этой сборки.
/// </summary>
public static class FamilyAuditRun
{
    public static void EnsureRegistered()
        => BrasanixRegistry.RegisterFromAssembly(Assembly.GetExecutingAssembly());

    /// <summary>
    /// Builds fresh options on every call, reading the enabled family checks at that moment.
    /// </summary>
    public static RunOptions Options()
        => new()
        {
            Target = RunTarget.ActiveDocument,
            CheckIds = AuditSettings.Current.FamilyCheckIds(),
        };

    /// <summary>Запуск ленты.</summary>
    public static bool Execute(UIApplication? uiApp)
    {
        if (uiApp == null)
        {
            return false;
        }
        // Must come before the runner runs, because Options reads check ids from the registry.
        EnsureRegistered();
        var document = uiApp.ActiveUIDocument?.Document;
        if (document == null)
        {
            Say("Нечего проверять", "Нет открытого документа. Открой файл семейства .rfa.");
            return false;
        }
        if (!document.IsFamilyDocument)
        {
            Say(
                "Это не семейство",
                "Автотестер семейств проверяет открытое семейство, а сейчас открыт проект.\n\n"
                + "Открой файл .rfa либо выбери семейство в проекте и нажми «Редактировать семейство».");
            return false;
        }
        Func<IRunProgress, CheckReport> runner = progress =>
        {
            var options = Options();
            options.Progress = progress;
            var report = new CheckRunner(uiApp).Run(options);
            // Вручную назначенная важность перекрывает заводскую.
            ApplySeverityOverrides(report);
            return report;
        };
        // Re-reads the active document on every call, so the window can collect stats again after
        // the family changes.
        Func<FamilyStats> statsProvider = () => FamilyStats.Collect(uiApp.ActiveUIDocument?.Document);
        try
        {
            // Only BrasanixRunException becomes a dialog here. Any other exception propagates out
            // of this method.
            AuditWindow.Open(statsProvider(), uiApp, runner, statsProvider);
            return true;
        }
        catch (BrasanixRunException exception)
        {
            Say("Проверить не получилось", exception.Message);
            BrasanixLog.Write("audit: прогон не состоялся — " + exception.Message);
            return false;
        }
    }

    private static void ApplySeverityOverrides(CheckReport? report)
    {
        if (report == null)
        {
            return;
        }
        var settings = AuditSettings.Current;
        if (settings.SeverityOverrides.Count == 0)
        {
            return;
        }
        // Findings are changed in place. Findings of checks without an override keep the severity
        // the run gave them.
        foreach (var finding in report.Findings)
        {
            var severity = settings.SeverityOf(finding.CheckId);
            if (severity.HasValue)
            {
                finding.Severity = severity.Value;
            }
        }
    }

    private static void Say(string title, string text)
    {
        new TaskDialog("Brasanix · " + title)
        {
            MainInstruction = title,
            MainContent = text,
        }.Show();
    }
}
