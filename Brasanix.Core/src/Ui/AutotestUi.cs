using Autodesk.Revit.UI;

namespace Brasanix.Core.Ui;

/// <summary>
/// Запуск автотестера с окном хода и показ отчёта.
/// </summary>
public static class AutotestUi
{
    /// <summary>Прогнать проверки с окном хода.</summary>
    public static CheckReport Run(UIApplication uiApp, RunOptions options,
                                   string caption = "автотестер")
    {
        // A null options object becomes fresh defaults so the Progress assignment below cannot
        // fail.
        options ??= new RunOptions();
        var progress = new ProgressWindow(caption).Start(uiApp);
        try
        {
            // The progress window reaches the runner only through options.
            options.Progress = progress;
            return new CheckRunner(uiApp).Run(options);
        }
        finally
        {
            // The finally block closes the progress window and detaches it even when the run
            // throws, so a failed run never leaves the window open or a closed window attached to
            // reused options.
            progress.Done();
            options.Progress = null;
        }
    }

    /// <summary>
    /// Прогнать проверки и показать отчёт; если прогон не состоялся —
    /// сообщить об этом диалогом.
    /// </summary>
    public static bool RunAndShow(UIApplication uiApp, RunOptions options = null,
                                  string caption = "автотестер")
    {
        options ??= new RunOptions();
        try
        {
            // The callback reruns with the same options object, so a repeated run from the report
            // window gets its own progress window.
            ReportWindow.ShowReport(Run(uiApp, options, caption), uiApp,
                                    () => Run(uiApp, options, caption), options);
            return true;
        }
        catch (BrasanixRunException ex)
        {
            // Only BrasanixRunException becomes a dialog and false; any other exception propagates
            // to the caller.
            new TaskDialog("Brasanix · автотестер")
            {
                MainInstruction = "Проверить не получилось",
                MainContent     = ex.Message,
            }.Show();
            BrasanixLog.Write("autotest: прогон не состоялся — " + ex.Message);
            return false;
        }
    }
}
