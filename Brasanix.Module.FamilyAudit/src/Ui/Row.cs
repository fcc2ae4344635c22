using System.ComponentModel;

namespace Brasanix.Module.FamilyAudit.Ui;

/// <summary>Строка списка с двусторонним состоянием: таблица читает его, модель — ставит.</summary>
public abstract class Row : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Raised for any named property, including computed ones that have no setter.
    /// </summary>
    protected void Changed(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
