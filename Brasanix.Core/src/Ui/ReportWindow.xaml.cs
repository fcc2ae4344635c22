using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.UI;

namespace Brasanix.Core.Ui;

/// <summary>
/// Отчёт автотестера: находки с поиском, CSV в папку отчётов, исправление исправимых и повторный прогон.
/// </summary>
public partial class ReportWindow : Window
{
    readonly UIApplication _uiApp;
    readonly Func<CheckReport> _rerun;
    readonly RunOptions _options;
    CheckReport _report;
    List<FindingRow> _rows = new();

    private ReportWindow(CheckReport report, UIApplication uiApp, Func<CheckReport> rerun, RunOptions options)
    {
        InitializeComponent();
        BrasanixTheme.Register(Resources);
        _uiApp = uiApp;
        _rerun = rerun;
        _options = options;
        RerunButton.IsEnabled = rerun != null;
        Lay(report);
    }

    /// <summary>Показать отчёт модально поверх Revit.</summary>
    public static void ShowReport(CheckReport report, UIApplication uiApp, Func<CheckReport> rerun, RunOptions options)
    {
        if (report == null) return;
        var win = new ReportWindow(report, uiApp, rerun, options);
        RevitWindow.SetOwner(win, uiApp);
        win.ShowDialog();
    }

    void Lay(CheckReport report)
    {
        _report = report;
        _rows = report.Findings.Select(f => new FindingRow(f)).ToList();
        HeadText.Text = report.Target ?? "Отчёт";
        SubText.Text = report.Summary();
        FixButton.IsEnabled = report.HasFixable;
        Filter();
    }

    void Filter()
    {
        var shown = _rows.Where(r => r.Matches(SearchBox.Text)).ToList();
        Rows.ItemsSource = shown;
        CountText.Text = $"показано {shown.Count} из {_rows.Count}";
    }

    void Search_Changed(object sender, TextChangedEventArgs e) => Filter();

    void Csv_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var dir = BrasanixPaths.Ensure(BrasanixPaths.Reports);
            var path = Path.Combine(dir, BrasanixPaths.SafeFileName("отчёт " + _report.Started.ToString("yyyy-MM-dd HH-mm-ss")) + ".csv");
            // С BOM: иначе Excel прочтёт кириллицу не в той кодировке.
            File.WriteAllText(path, _report.ToCsv(), new UTF8Encoding(true));
            StatusText.Text = "Сохранено: " + path;
            BrasanixLog.Write("report: csv — " + path);
        }
        catch (Exception ex)
        {
            StatusText.Text = "CSV не сохранился: " + ex.Message;
            BrasanixLog.Write("report: csv не сохранился — " + ex.Message);
        }
    }

    /// <summary>Исправляет выделенные строки, а без выделения — все исправимые находки.</summary>
    void Fix_Click(object sender, RoutedEventArgs e)
    {
        var picked = Rows.SelectedItems.OfType<FindingRow>().Select(r => r.Finding).ToList();
        var findings = picked.Count > 0 ? picked : _report.Findings.Where(f => f.Fixable).ToList();
        try
        {
            var fixes = new FixRunner(_uiApp).Apply(findings, _options);
            StatusText.Text = fixes.Summary()
                + (fixes.Notes.Count > 0 ? "\n" + string.Join("\n", fixes.Notes.Distinct().Take(12)) : string.Empty);
            // Находки уже не те, что в модели: второй раз исправлять — только после нового прогона.
            FixButton.IsEnabled = false;
        }
        catch (Exception ex)
        {
            StatusText.Text = "Исправить не получилось: " + ex.Message;
            BrasanixLog.Write("report: исправление упало — " + ex);
        }
    }

    void Rerun_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var report = _rerun();
            if (report != null) Lay(report);
            StatusText.Text = string.Empty;
        }
        catch (BrasanixRunException ex)
        {
            StatusText.Text = ex.Message;
        }
    }

    void Close_Click(object sender, RoutedEventArgs e) => Close();
}
