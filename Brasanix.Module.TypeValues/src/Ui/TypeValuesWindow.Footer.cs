using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Brasanix.Core.Ui;

namespace Brasanix.Module.TypeValues.Ui;

/// <summary>Подсчёт правок, подвал и всплывающая надпись.</summary>
public partial class TypeValuesWindow
{
    /// <summary>
    /// Dirty counts changed cells; DirtyTypes counts rows with any change.
    /// </summary>
    internal int Dirty => _rows.Sum(r => r.Dirty);
    internal int DirtyTypes => _rows.Count(r => r.Changed);

    /// <summary>Число выделенных ячеек или правок и доступность кнопок записи и отмены.</summary>
    internal void RefreshFooter()
    {
        var dirty = Dirty;
        var selected = Sheet.SelectedCells.Count(c => c.IsValid && Index(c.Column) >= 0);
        // When more than one value cell is selected, the selection count takes the place of the
        // edit count.
        CountLabel.Text = selected > 1 ? $"выделено {selected}"
            : DirtyTypes > 0 ? $"правок {dirty} в {DirtyTypes} {Types(DirtyTypes)}"
            : string.Empty;
        BtnRevert.IsEnabled = DirtyTypes > 0;
        // Writing is blocked while any name is in error.
        BtnWrite.IsEnabled = DirtyTypes > 0 && _rows.All(r => !r.NameWrong);
        BtnWrite.Content = dirty > 0 ? $"Записать ({dirty})" : "Записать";
    }

    private static string Types(int count)
        => count % 10 == 1 && count % 100 != 11 ? "типоразмере" : "типоразмерах";

    /// <summary>
    /// Надпись в подвале, гаснет через несколько секунд; <paramref name="bad"/> — красным.
    /// </summary>
    internal void Note(string? text, bool bad = false)
    {
        NoteLabel.Text = text ?? string.Empty;
        NoteLabel.Foreground = BrasanixTheme.Brush(Resources, bad ? "SevError" : "SevOk");
        _noteTimer.Stop();
        if (NoteLabel.Text.Length == 0)
        {
            return;
        }
        // Shown for 4.5 s. After the mouse leaves, it stays for 2.2 s.
        _noteTimer.Interval = TimeSpan.FromSeconds(4.5);
        _noteTimer.Start();
    }

    // Под мышью надпись не гаснет, после ухода мыши — держится ещё немного.
    private void Note_Enter(object sender, MouseEventArgs e) => _noteTimer.Stop();

    private void Note_Leave(object sender, MouseEventArgs e)
    {
        if (NoteLabel.Text.Length == 0)
        {
            return;
        }
        _noteTimer.Interval = TimeSpan.FromSeconds(2.2);
        _noteTimer.Start();
    }
}
