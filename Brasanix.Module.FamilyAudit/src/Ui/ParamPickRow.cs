/*
 * Row of the parameter picking table, raising a change only for Picked; all other properties are
 * set once when the row is built.
 */
using System.ComponentModel;

namespace Brasanix.Module.FamilyAudit.Ui;

/// <summary>Строка таблицы выбора параметров — плоская.</summary>
public sealed class ParamPickRow : INotifyPropertyChanged
{
    /// <summary>Стабильная тональность: free — свободен, value — держит только значение, held — чем-то держится.</summary>
    public string Tone { get; set; } = "held";
    public string Name { get; set; }
    public string Group { get; set; }
    public string Kind { get; set; }
    public string Inst { get; set; }
    public string Filled { get; set; }
    public int FilledIn { get; set; }
    public string Holds { get; set; }
    public bool CanPick { get; set; }

    /// <summary>Свободные — вверх: их и удаляют.</summary>
    public int PickOrder =>
        !CanPick ? 2 : Tone == "free" ? 0 : 1;

    private bool _picked;

    public bool Picked
    {
        get => _picked;
        set
        {
            // Skips the event when nothing changed; the window recounts the delete button on every
            // event.
            if (_picked == value)
            {
                return;
            }
            _picked = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Picked)));
        }
    }

    public event PropertyChangedEventHandler PropertyChanged;
}
