using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Brasanix.Core;
using Brasanix.Core.Ui;
using Brasanix.Module.TypeValues.Engine;

namespace Brasanix.Module.TypeValues.Ui;

/// <summary>Строки типоразмеров: добавить, дублировать, переименовать, удалить, сделать текущим.</summary>
public partial class TypeValuesWindow
{
    /// <summary>
    /// Новый типоразмер создаётся при записи копией текущего типоразмера (или первого существующего).
    /// </summary>
    private void AddRow_Click(object sender, RoutedEventArgs e) => AddRow();

    private void AddRow()
    {
        // Copies the current existing type, otherwise the first existing one. With no existing
        // types the source is null and all cells start empty.
        var source = _rows.FirstOrDefault(r => r.IsCurrent && !r.IsNew) ?? _rows.FirstOrDefault(r => !r.IsNew);
        Push();
        Insert(source, Unique("Новый типоразмер"), _rows.Count);
        Note("Типоразмер добавлен — в семейство уйдёт по «Записать»");
    }

    /// <summary>
    /// Дубликат строки сразу под ней; значения копируются как отображаемый текст.
    /// </summary>
    private void Duplicate(TypeRow row)
    {
        Push();
        Insert(row, Unique(row.Name + " (2)"), _rows.IndexOf(row) + 1);
    }

    private void Insert(TypeRow? source, string name, int at)
    {
        var row = new TypeRow(_snap.Params.Count, RowChanged)
            { Order = _rows.Count == 0 ? 0 : _rows.Max(r => r.Order) + 1, IsNew = true, SavedName = string.Empty, Source = source is { IsNew: false } ? source.SavedName : string.Empty };
        for (var i = 0; i < _snap.Params.Count; i++)
        {
            // Значение берётся из отображаемого текста источника, а не из записанного состояния.
            var text = source?[i]?.Text ?? string.Empty;
            // The cell is created with an empty value and then filled through Load with the
            // source's text.
            row.Cells[i] = new(row, _snap.Params[i], string.Empty);
            row.Cells[i]!.Load(text);
        }
        row.Name = name;
        // The clamp keeps the index within 0..Count.
        _rows.Insert(Math.Min(Math.Max(0, at), _rows.Count), row);
        CheckNames();
        _view.Refresh();
        ShowEmpty(_heads.Count);
        RefreshFooter();
        Sheet.ScrollIntoView(row);
    }

    /// <summary>
    /// Имя, не занятое ни одним неудалённым типоразмером: при совпадении добавляется номер.
    /// </summary>
    private string Unique(string wanted)
    {
        var stem = string.IsNullOrWhiteSpace(wanted) ? "Новый типоразмер" : wanted.Trim();
        // Compared ignoring case in the current culture, the same rule CheckNames uses, so the
        // chosen name never trips the duplicate check.
        var taken = new HashSet<string>(_rows.Where(r => !r.IsDeleted).Select(r => r.Name), StringComparer.CurrentCultureIgnoreCase);
        if (!taken.Contains(stem))
        {
            return stem;
        }
        // Tries "stem 2" through "stem 499", then falls back to four characters of a new GUID.
        for (var i = 2; i < 500; i++)
        {
            var candidate = $"{stem} {i}";
            if (!taken.Contains(candidate))
            {
                return candidate;
            }
        }
        return $"{stem} {Guid.NewGuid().ToString()[..4]}";
    }

    /// <summary>
    /// Новый типоразмер исчезает из слепка сразу — создавать то, что тут же отменили, незачем. Уже
    /// записанный помечается, и запись его просто удаляет.
    /// </summary>
    private void Delete(TypeRow row)
    {
        Push();
        if (row.IsNew)
        {
            _rows.Remove(row);
        }
        else
        {
            row.IsDeleted = true;
        }
        CheckNames();
        _view.Refresh();
        ShowEmpty(_heads.Count);
        RefreshFooter();
    }

    /// <summary>
    /// Переименовать — начать правку имени в столбце «Типоразмер».
    /// </summary>
    private void Rename(TypeRow row)
    {
        // The name column is always the first column.
        if (Sheet.Columns.FirstOrDefault() is not { } nameColumn)
        {
            return;
        }
        Sheet.CurrentCell = new(row, nameColumn);
        Sheet.ScrollIntoView(row, nameColumn);
        Sheet.BeginEdit();
    }

    /// <summary>
    /// Сделать типоразмер текущим в семействе — отдельной транзакцией, вне записи правок.
    /// </summary>
    private void MakeCurrent(TypeRow row)
    {
        if (_doc is not { } doc)
        {
            return;
        }
        // A separate transaction that commits at once. It is not part of the undo history or the
        // write plan.
        using var tx = new Transaction(doc, "Brasanix: текущий типоразмер");
        try
        {
            if (tx.Start() != TransactionStatus.Started)
            {
                return;
            }
            var type = BrasanixFamilyRead.TypeByName(doc.FamilyManager, row.SavedName);
            if (type is null)
            {
                tx.RollBack();
                return;
            }
            doc.FamilyManager.CurrentType = type;
            tx.Commit();
        }
        catch (Exception e)
        {
            // A failure during rollback is swallowed so the original error is the one reported.
            try
            {
                if (tx.HasStarted())
                {
                    tx.RollBack();
                }
            }
            catch
            {
            }
            BrasanixLog.Write($"значения типов: текущий типоразмер не сменился — {e.Message}");
            Note($"Текущий типоразмер не сменился: {e.Message}", true);
            return;
        }
        // Rows are marked only after the commit succeeds.
        foreach (var typeRow in _rows)
        {
            typeRow.IsCurrent = typeRow == row;
        }
        Note($"Текущий типоразмер: {row.Name}");
    }
}
