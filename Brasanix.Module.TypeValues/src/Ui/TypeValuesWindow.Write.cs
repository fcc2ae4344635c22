/*
 * Export, write preview, the write itself and the reload after it. Write_Click checks names, turns
 * the row state into a plan with BuildPlan, keeps it in _plan and shows it through Preview.
 * WriteGo_Click hands that stored plan to TypeValuesWrite.Apply, with the window serving as
 * IWriteProgress for progress and cancelling. Reload then rereads the family, clears undo history,
 * and puts rejected values back into their cells with the reason. Export writes what the sheet
 * currently shows to CSV.
 */
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using Brasanix.Core;
using Brasanix.Core.Ui;
using Brasanix.Module.TypeValues.Engine;

namespace Brasanix.Module.TypeValues.Ui;

/// <summary>Выгрузка в CSV, предпросмотр правок, запись с ходом и перечитывание после неё.</summary>
public partial class TypeValuesWindow
{
    /// <summary>Выгрузить видимые строки и столбцы в CSV.</summary>
    private void Export_Click(object sender, RoutedEventArgs e)
    {
        // Columns come from _heads, so the export follows the chip, search and «Только
        // различающиеся» filters and the current column order.
        var columns = _heads.Select(h => h.Param).ToList();
        if (columns.Count == 0)
        {
            Note("Выгружать нечего: столбцов не осталось", true);
            return;
        }
        // Rows come from the view, so rows hidden by the search are left out and the current sort
        // order is kept; rows marked deleted are still exported.
        var rows = _view.Cast<object>().OfType<TypeRow>()
            .Select(r => new KeyValuePair<string, List<string>>(r.Name, _heads.Select(h => r[h.Index]?.Text ?? string.Empty).ToList()))
            .ToList();
        var dialog = new SaveFileDialog
        {
            Title = "Выгрузить значения типов",
            Filter = "CSV (*.csv)|*.csv|Все файлы|*.*",
            DefaultExt = ".csv",
            FileName = BrasanixPaths.SafeFileName(_snap.FamilyName) + " — значения типов.csv",
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        try
        {
            TypeValuesCsv.Save(dialog.FileName, TypeValuesCsv.Build(columns, rows));
            Note($"Выгружено строк: {rows.Count}");
        }
        catch (Exception ex)
        {
            BrasanixLog.Write($"значения типов: выгрузка не удалась — {ex.Message}");
            Note($"Файл не записался: {ex.Message}", true);
        }
    }

    /// <summary>Проверить имена, собрать план записи и показать его перед записью.</summary>
    private void Write_Click(object sender, RoutedEventArgs e)
    {
        // Names are rechecked right before planning so the gate below sees current errors, not
        // ones from the last edit.
        CheckNames();
        if (_rows.Any(r => r.NameWrong))
        {
            Note("Поправьте имена типоразмеров: пустые и повторяющиеся Revit не примет", true);
            RefreshFooter();
            return;
        }
        // The plan is kept in _plan: WriteGo_Click writes this exact plan, and Reload uses its
        // count in the cancel message.
        _plan = BuildPlan();
        if (_plan.Count == 0)
        {
            Note("Записывать нечего");
            return;
        }
        PreviewList.ItemsSource = Preview(_plan);
        var count = _plan.Sum(i => i.Count);
        PreviewTitle.Text = $"Правок к записи: {count}";
        BtnWriteGo.Content = $"Записать ({count})";
        PreviewDialog.Visibility = Visibility.Visible;
    }

    /// <summary>План записи: сначала удаления, затем правки существующих, затем новые типоразмеры.</summary>
    private List<WriteItem> BuildPlan()
    {
        var plan = new List<WriteItem>();
        // Deletions carry SavedName, the name the family knows, even if the row was renamed before
        // deletion.
        foreach (var row in _rows.Where(r => r.IsDeleted && !r.IsNew))
        {
            plan.Add(new WriteItem { Kind = WriteKind.Delete, Name = row.SavedName, SavedName = row.SavedName });
        }
        // A row counts as edited when it was renamed or has dirty cells; a rename is listed first
        // among its changes.
        foreach (var row in _rows.Where(r => !r.IsNew && !r.IsDeleted && (r.Renamed || r.Dirty > 0)))
        {
            var item = new WriteItem { Kind = WriteKind.Edit, Name = row.Name, SavedName = row.SavedName };
            if (row.Renamed)
            {
                item.Changes.Add(new WriteChange { Param = "Имя типоразмера", Was = row.SavedName, Now = row.Name, Rename = true });
            }
            // Only cells with Mark set are listed, each with its saved and current text.
            foreach (var cell in row.Cells.Where(c => c is { Mark: true }))
            {
                item.Changes.Add(new WriteChange { Param = cell!.Param.Name, Was = cell.Saved, Now = cell.Text });
            }
            plan.Add(item);
        }
        foreach (var row in _rows.Where(r => r.IsNew && !r.IsDeleted))
        {
            var item = new WriteItem { Kind = WriteKind.New, Name = row.Name, Source = row.Source };
            // New rows list every unlocked non-empty cell with only its new text; Source is the
            // saved name of the type to copy from, or empty.
            foreach (var cell in row.Cells.Where(c => c is { Locked: false } && c.Text.Length > 0))
            {
                item.Changes.Add(new WriteChange { Param = cell!.Param.Name, Now = cell.Text });
            }
            plan.Add(item);
        }
        return plan;
    }

    private List<PreviewGroup> Preview(List<WriteItem> plan)
    {
        var groups = new List<PreviewGroup>();
        foreach (var item in plan)
        {
            var group = new PreviewGroup { Name = item.Name.Length > 0 ? item.Name : "(без имени)" };
            if (item.Kind == WriteKind.Delete)
            {
                group.Summary = "удаляется";
                group.Lines.Add(new PreviewLine { Sign = "−", Where = "Типоразмер", Now = "удаляется", Tone = BrasanixTheme.Brush(Resources, "SevError") });
            }
            else if (item.Kind == WriteKind.New)
            {
                group.Summary = "новый типоразмер";
                group.Lines.Add(new PreviewLine
                {
                    Sign = "+",
                    Where = "Типоразмер",
                    Now = item.Source.Length > 0 ? $"создаётся копией «{item.Source}»" : "создаётся",
                    Tone = BrasanixTheme.Brush(Resources, "SevOk"),
                });
            }
            else
            {
                group.Summary = $"правок {item.Changes.Count}";
                foreach (var change in item.Changes)
                {
                    group.Lines.Add(new PreviewLine
                    {
                        Sign = "~",
                        Where = change.Param,
                        Was = change.Was.Length > 0 ? change.Was : "пусто",
                        Now = change.Now.Length > 0 ? change.Now : "пусто",
                        Paired = true,
                        Tone = BrasanixTheme.Brush(Resources, "Accent"),
                    });
                }
            }
            groups.Add(group);
        }
        return groups;
    }

    private void PreviewClose_Click(object sender, RoutedEventArgs e) => PreviewDialog.Visibility = Visibility.Collapsed;

    private void WriteGo_Click(object sender, RoutedEventArgs e)
    {
        PreviewDialog.Visibility = Visibility.Collapsed;
        // The cancel flag and button are reset because a previous cancelled write leaves both
        // changed.
        _cancelWrite = false;
        BtnCancelWrite.IsEnabled = true;
        ProgressText.Text = "Подготовка…";
        BarFill.Width = 0;
        ProgressDialog.Visibility = Visibility.Visible;
        // Lets the progress dialog render before Apply starts on this same thread.
        Pump();
        WriteResult result;
        try
        {
            // Apply runs synchronously on the UI thread; progress and cancellation arrive only
            // through the IWriteProgress members, whose Step pumps the dispatcher.
            result = TypeValuesWrite.Apply(_doc, _snap.Params, _plan, this);
        }
        catch (Exception ex)
        {
            BrasanixLog.Write($"значения типов: запись упала — {ex}");
            ProgressDialog.Visibility = Visibility.Collapsed;
            Note($"Запись не удалась: {ex.Message}", true);
            return;
        }
        ProgressDialog.Visibility = Visibility.Collapsed;
        if (result.Written > 0)
        {
            // Once any write succeeds _wrote stays true, and Applied reports it.
            _wrote = true;
        }
        Reload(result);
    }

    private void CancelWrite_Click(object sender, RoutedEventArgs e)
    {
        _cancelWrite = true;
        BtnCancelWrite.IsEnabled = false;
        ProgressText.Text = "Прерываю после текущего типоразмера…";
    }

    /// <summary>
    /// Set by the cancel button, which can respond during the write only while Pump runs the
    /// dispatcher.
    /// </summary>
    bool IWriteProgress.IsCanceled => _cancelWrite;

    void IWriteProgress.Step(string typeName, int done, int total)
    {
        // done counts finished types, so the label names the one in progress: done 0 of 5 reads «1
        // из 5», and done 5 stays at «5 из 5».
        ProgressText.Text = $"Записываю: {(string.IsNullOrEmpty(typeName) ? "(без имени)" : typeName)} — {Math.Min(done + 1, total)} из {total}";
        var track = BarTrack.ActualWidth;
        // The bar is the finished fraction of the track: track 300, done 2, total 5 gives 120. A
        // zero total or an unmeasured track gives 0.
        BarFill.Width = total > 0 && track > 0 ? track * done / total : 0;
        Pump();
    }

    // Дать окну перерисовать ход записи между типоразмерами.
    private void Pump()
    {
        try
        {
            // An empty action queued at Background priority waits until pending render and input
            // work has run; exceptions from this call are ignored.
            Dispatcher.Invoke(() => { }, DispatcherPriority.Background);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Перечитать семейство после записи. Отклонённые значения возвращаются в ячейки
    /// с пометкой причины, чтобы введённое не пропало.
    /// </summary>
    private void Reload(WriteResult result)
    {
        // Typed texts of rejected cells are saved before Load replaces all rows, because reject
        // keys are names, not row objects.
        var typed = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var key in result.Rejects.Keys)
        {
            if (CellOf(key) is { } cell)
            {
                typed[key] = cell.Text;
            }
        }
        KeepWidths();
        // Undo history refers to rows from before the reload, so it is discarded.
        _undo.Clear();
        _redo.Clear();
        Load();
        foreach (var reject in result.Rejects)
        {
            if (CellOf(reject.Key) is not { } cell)
            {
                continue;
            }
            // The saved typed text replaces the reread value, and Bad carries the reason from the
            // reject.
            if (typed.TryGetValue(reject.Key, out var text))
            {
                cell.Load(text);
            }
            cell.Bad = reject.Value;
        }
        RefreshFooter();
        // Cancellation takes precedence over rejects in the message; either one makes it red.
        Note(result.Canceled
            ? $"Запись прервана: применено {result.Done} из {_plan.Count}"
            : result.Rejected > 0
                ? $"Записано {result.Written} · не принято {result.Rejected}"
                : $"Записано {result.Written}", result.Rejected > 0 || result.Canceled);

        // Ключ отказа — «типоразмер|параметр».
        ValueCell? CellOf(string key)
        {
            // Splits at the first bar: «Тип 1|Ширина» gives type «Тип 1» and parameter «Ширина». A
            // key with no bar or with an empty parameter part matches no cell.
            var bar = key.IndexOf('|');
            if (bar < 0)
            {
                return null;
            }
            var type = key[..bar];
            var param = key[(bar + 1)..];
            if (param.Length == 0)
            {
                return null;
            }
            // Lookup is ordinal by current row name and parameter name, against the rows just
            // rebuilt by Load.
            return _rows.FirstOrDefault(r => string.Equals(r.Name, type, StringComparison.Ordinal))?
                .Cells.FirstOrDefault(c => c is not null && string.Equals(c.Param.Name, param, StringComparison.Ordinal));
        }
    }
}
