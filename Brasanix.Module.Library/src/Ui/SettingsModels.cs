namespace Brasanix.Module.Library.Ui;

using System;
using System.ComponentModel;
using System.Windows;
using Brasanix.Module.Library.Engine;

/// <summary>
/// Base for the library's bindable rows: raises PropertyChanged for a
/// named property.
/// </summary>
public abstract class Row : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Passing the exact property name is required for bindings to refresh.
    /// </summary>
    protected void Changed(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

/// <summary>One source entry: name, path, title, icon and an active mark.</summary>
public sealed class SourceItem : Row
{
    private bool _active;
    public int Index { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Path { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Icon { get; set; } = "folder";
    /// <summary>
    /// Raises a change on every set, even when the value is the same.
    /// </summary>
    public bool Active { get => _active; set { _active = value; Changed(nameof(Active)); } }
}
