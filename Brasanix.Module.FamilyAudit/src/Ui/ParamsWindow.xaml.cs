/*
 * Modal dialog for choosing which family parameters to delete. Pick analyzes the active family
 * document, builds one row per parameter use and shows the window modally. A row can be picked
 * only if it is a removal candidate and some passed-in finding names it under "param". Candidates
 * that nothing holds start picked. On confirm, the findings whose parameter was picked are
 * returned; every change to a row updates the delete button's caption and state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.UI;
using Brasanix.Core;
using Brasanix.Core.Ui;
using Brasanix.Module.FamilyAudit.Checks;

namespace Brasanix.Module.FamilyAudit.Ui;

/// <summary>Таблица параметров семейства: чем параметр держится и заполнен ли. Спецификации, марки и фильтры проекта изнутри семейства не видны, заполненность — единственный намёк на то, зачем параметр держат.</summary>
public partial class ParamsWindow : Window
{
    private readonly List<ParamPickRow> _rows;
    private readonly List<Finding> _findings;

    private ParamsWindow(string title, List<ParamUse> uses, List<Finding> findings)
    {
        InitializeComponent();
        BrasanixTheme.Register(Resources);
        Title = "Brasanix · " + title;
        HeadText.Text = title;
        _findings = findings ?? new List<Finding>();
        // Names of parameters that have a finding, compared ordinally; this set gates both CanPick
        // and the initial Picked.
        var canPick = new HashSet<string>(_findings.Select(f => f.Get("param")).Where(n => !string.IsNullOrEmpty(n)), StringComparer.Ordinal);
        // Non-candidates show at most three holders joined by " · ", with " · …" when there are
        // more.
        _rows = (uses ?? new List<ParamUse>()).Select(u => new ParamPickRow
        {
            Name = u.Name,
            Group = u.Group,
            Kind = u.Kind,
            Inst = u.IsInstance ? "экз." : "тип",
            Filled = u.FilledIn > 0 ? u.FilledIn + " из " + u.Types : "—",
            FilledIn = u.FilledIn,
            Holds = u.Candidate
                ? u.Sure ? "ничего не держит" : "держит только значение"
                : string.Join(" · ", u.Holds.Take(3)) + (u.Holds.Count > 3 ? " · …" : ""),
            Tone = u.Candidate ? u.Sure ? "free" : "value" : "held",
            CanPick = u.Candidate && canPick.Contains(u.Name),
            Picked = u.Candidate && u.Sure && canPick.Contains(u.Name),
        }).ToList();
        foreach (var x in _rows)
        {
            // Subscribed after the initializer, so the initial Picked values raise no events; the
            // explicit UpdateAction below reflects them instead.
            x.PropertyChanged += (s, e) => UpdateAction();
        }
        Grid.ItemsSource = _rows;

        var cand = _rows.Count(r => r.CanPick);
        SubText.Text = cand > 0
            ? $"Параметров {_rows.Count}, кандидатов на удаление {cand}. " +
              "Пустые отмечены сразу. Заполненные — реши сам: спецификации, марки и фильтры проекта изнутри семейства не видны, " +
              "заполненность — единственный намёк."
            : $"Параметров {_rows.Count}, лишних не нашлось: каждый чем-то держится.";
        FootText.Text = "Столбец «Чем держится» отвечает и на вопрос «а этот параметр здесь зачем».";
        UpdateAction();
    }

    /// <summary>Отмеченные находки; null — отмена. mine — только находки имеющих право на удаление.</summary>
    public static List<Finding> Pick(string title, List<Finding> mine, UIApplication uiApp)
    {
        var doc = uiApp?.ActiveUIDocument?.Document;
        // With no active document, or a project instead of a family, the table is empty.
        var uses = doc != null && doc.IsFamilyDocument
            ? ParamUsage.Analyze(doc, FamilyAudit.Audit.AuditSettings.Current)
            : new List<ParamUse>();
        var win = new ParamsWindow(title, uses, mine ?? new List<Finding>());
        RevitWindow.SetOwner(win, uiApp);
        BrasanixLog.Write($"tool «{title}»: таблица параметров, строк {win._rows.Count}");
        // Closing the window or pressing Cancel gives null, which callers can tell apart from an
        // empty list of picks.
        if (win.ShowDialog() != true)
        {
            return null;
        }
        var picked = new HashSet<string>(win._rows.Where(r => r.Picked).Select(r => r.Name), StringComparer.Ordinal);
        // Every finding for a picked parameter is returned, so one parameter with two findings
        // yields both.
        return win._findings.Where(f => picked.Contains(f.Get("param"))).ToList();
    }

    private void UpdateAction()
    {
        var n = _rows.Count(r => r.Picked);
        ApplyButton.Content = n > 0 ? "Удалить (" + n + ")" : "Удалить";
        // Delete stays disabled until at least one row is picked.
        ApplyButton.IsEnabled = n > 0;
    }

    private void Apply_Click(object sender, RoutedEventArgs e) => DialogResult = true;
    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
