using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using Brasanix.Module.Lookup.Engine;

namespace Brasanix.Module.Lookup.Ui;

/// <summary>Основа строк, которые окно меняет уже после привязки.</summary>
public abstract class Bindable : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler PropertyChanged;

    protected void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
    {
        if (Equals(field, value)) return;
        field = value;
        Raise(name);
    }

    protected void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

/// <summary>Таблица в списке слева.</summary>
public class TableRow : Bindable
{
    string _name, _mark, _meta, _tip;
    Brush _markBrush;

    public LookupTable Table { get; set; }
    public string Name { get => _name; set => Set(ref _name, value); }
    public string Mark { get => _mark; set => Set(ref _mark, value); }
    public string Meta { get => _meta; set => Set(ref _meta, value); }
    public string Tip { get => _tip; set => Set(ref _tip, value); }
    public Brush MarkBrush { get => _markBrush; set => Set(ref _markBrush, value); }
}

/// <summary>Строка сетки поверх строки таблицы: ячейки пишут прямо в её список.</summary>
public class GridRow
{
    readonly List<CellVm> _cells;

    public GridRow(List<string> row, int width, Action<CellVm> changed)
    {
        Row = row;
        while (Row.Count < width) Row.Add("");
        _cells = Enumerable.Range(0, width).Select(i => new CellVm(Row, i, changed)).ToList();
    }

    public int Number { get; init; }
    public List<string> Row { get; }
    public IEnumerable<CellVm> Cells => _cells;

    /// <summary>За краем строки — null.</summary>
    public CellVm this[int index] => index >= 0 && index < _cells.Count ? _cells[index] : null;
}

public class CellVm : Bindable
{
    readonly List<string> _row;
    readonly int _index;
    readonly Action<CellVm> _changed;
    Brush _bg;
    string _tip;

    public CellVm(List<string> row, int index, Action<CellVm> changed)
    {
        _row = row; _index = index; _changed = changed;
    }

    public string Text
    {
        get => _index < _row.Count ? _row[_index] ?? "" : "";
        set
        {
            var v = value ?? "";
            if (v == Text) return;
            while (_row.Count <= _index) _row.Add("");
            _row[_index] = v;
            Raise(nameof(Text));
            _changed?.Invoke(this);
        }
    }

    public Brush Bg { get => _bg; set => Set(ref _bg, value); }
    public string Tip { get => _tip; set => Set(ref _tip, value); }
}

/// <summary>Заголовок столбца сетки.</summary>
public class ColumnHeadVm : Bindable
{
    string _title, _meta, _sort = "";
    Brush _metaBrush;
    bool _active, _isKey;

    public int Index { get; set; }
    public string Title { get => _title; set => Set(ref _title, value); }
    public string Meta { get => _meta; set => Set(ref _meta, value); }
    /// <summary>«», «arrow-up» или «arrow-down».</summary>
    public string Sort { get => _sort; set => Set(ref _sort, value ?? ""); }
    public Brush MetaBrush { get => _metaBrush; set => Set(ref _metaBrush, value); }
    public bool Active { get => _active; set => Set(ref _active, value); }
    public bool IsKey { get => _isKey; set => Set(ref _isKey, value); }
}

public class ProblemRow
{
    public Problem Problem { get; set; }
    public string Sign { get; set; }
    public Brush SignBrush { get; set; }
    public string Text { get; set; }
    public string Where { get; set; }
    public bool IsError { get; set; }
}

public class UsageRow
{
    public string Param { get; set; }
    public string Formula { get; set; }
    public string Meta { get; set; }
    public string State { get; set; }
    public Brush StateBrush { get; set; }
}

/// <summary>Пункт списка типов и единиц: токен заголовка и подпись.</summary>
public class TokenItem
{
    public string Token { get; set; }
    public string Label { get; set; }
}

public class ImportCell
{
    public string Text { get; set; }
    public bool IsKey { get; set; }
    public bool Bad { get; set; }
}

public class ImportRow
{
    public List<ImportCell> Cells { get; set; } = new();
}

/// <summary>Таблица в предпросмотре записи.</summary>
public class ApplyGroup
{
    public string Table { get; set; }
    public string Summary { get; set; }
    public List<ApplyLine> Lines { get; } = new();
}

public class ApplyLine
{
    public string Mark { get; set; }
    public string Where { get; set; }
    public string Was { get; set; }
    public string Now { get; set; }
    public bool Paired { get; set; }
    public Brush Tone { get; set; }
}
