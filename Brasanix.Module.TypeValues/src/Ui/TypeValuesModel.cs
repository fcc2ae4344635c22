using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Brasanix.Core;
using Brasanix.Module.TypeValues.Engine;

namespace Brasanix.Module.TypeValues.Ui;

/// <summary>Ячейка типоразмера. Значение хранится строкой.</summary>
public sealed class ValueCell : INotifyPropertyChanged
{
    /// <summary>Строка, которой ячейка сообщает о своих изменениях.</summary>
    private readonly TypeRow _row;
    /// <summary>
    /// Null means the cell has no error; Bad setter maps blank reasons to null to keep that rule.
    /// </summary>
    private string _bad;
    private string _text = string.Empty;
    private string _saved = string.Empty;

    public ValueCell(TypeRow row, TypeParam param, string saved)
    {
        _row = row;
        Param = param;
        _saved = saved ?? string.Empty;
        _text = _saved;
    }

    public TypeParam Param { get; }

    /// <summary>Строка, как её видит пользователь: да/нет, число, текст.</summary>
    public string Text
    {
        get => _text;
        set
        {
            var next = value ?? string.Empty;
            // Ordinal comparison, so a change of case alone still counts as an edit and fires.
            if (string.Equals(_text, next, StringComparison.Ordinal)) return;
            _text = next;
            // Any new text clears the error; it is only set again by Put failing.
            _bad = null;
            Fire();
        }
    }

    /// <summary>Что лежит в семействе сейчас — по нему ячейка понимает, что изменилась.</summary>
    public string Saved
    {
        get => _saved;
        set { _saved = value ?? string.Empty; Fire(); }
    }

    /// <summary>Почему значение не записать.</summary>
    public string Bad
    {
        get => _bad;
        set { _bad = string.IsNullOrWhiteSpace(value) ? null : value; Fire(); }
    }

    /// <summary>Состояние «Да»/«Нет» — за ним стоит флажок.</summary>
    public bool Flag
    {
        // Text that is neither yes nor no reads as unchecked rather than throwing.
        get => TypeNumber.ParseFlag(_text) ?? false;
        set => Text = TypeNumber.Flag(value);
    }

    public bool Locked => !Param.Editable;

    /// <summary>Значение отличается от того, что уже записано в семейство.</summary>
    public bool Mark => !Locked && _bad == null && !string.Equals(_text, _saved, StringComparison.Ordinal);

    public bool Wrong => _bad != null;

    public bool Empty => _text.Length == 0;

    /// <summary>
    /// К какому краю прижимать значение: число к правому, как в Excel,
    /// остальное к левому.
    /// </summary>
    public HorizontalAlignment Side => Param.Numeric
        ? HorizontalAlignment.Right
        : HorizontalAlignment.Left;

    /// <summary>Подсказка ячейки: ошибка, формула, «только чтение» или прежнее значение.</summary>
    public string Tip
    {
        get
        {
            // Priority: error first, then formula, then read-only, then the previous value.
            if (_bad != null) return _bad;
            if (Param.ByFormula)
            {
                return Param.Formula.Length > 0
                    ? $"{Param.Locked}:\n= {Param.Formula}"
                    : Param.Locked;
            }
            if (Locked) return Param.Locked;
            // An empty saved value is shown as "пусто" so the tip never reads "Было: " with
            // nothing after it.
            return Mark ? $"Было: {(_saved.Length > 0 ? _saved : "пусто")}" : null;
        }
    }

    /// <summary>
    /// Кладёт вводимый текст, проверяя его. <c>false</c> — значение не подходит под
    /// параметр: ячейка помечается ошибкой.
    /// </summary>
    public bool Put(string text)
    {
        // Locked cells reject both input and clearing, returning false without setting an error.
        if (Locked) return false;
        // Input is trimmed before checking, so pasted cells with trailing spaces from Excel still
        // match.
        var clean = (text ?? string.Empty).Trim();
        switch (Param.Kind)
        {
            case BrasanixParamKind.YesNo:
                var flag = TypeNumber.ParseFlag(clean);
                if (flag == null) { Fail(clean, "Значение не «Да» и не «Нет»"); return false; }
                Text = TypeNumber.Flag(flag.Value);
                return true;

            case BrasanixParamKind.Text:
                Text = clean;
                return true;

            case BrasanixParamKind.Choice:
                // Пустой список вариантов проверить нечем.
                if (clean.Length == 0) clean = "(нет)";
                // With no options known every value is accepted; otherwise the match is exact and
                // case-sensitive.
                if (Param.Options.Count > 0 && !Param.Options.Any(o => string.Equals(o, clean, StringComparison.Ordinal)))
                {
                    Fail(clean, $"В документе нет «{clean}»");
                    return false;
                }
                Text = clean;
                return true;

            default:
                // Numbers have no empty state, so a blank numeric cell is an error rather than
                // zero.
                if (clean.Length == 0) { Fail(clean, "Пустое значение у числового параметра"); return false; }
                var number = TypeNumber.Parse(clean);
                if (number == null) { Fail(clean, "Значение не число"); return false; }
                // Целочисленное округляется до целого.
                Text = Param.Kind == BrasanixParamKind.Integer
                    ? TypeNumber.Text(Math.Round(number.Value))
                    : TypeNumber.Text(number.Value);
                return true;
        }
    }

    /// <summary>Обнуляет значение: флажок — выключен, выбор — «(нет)», текст — пусто, число — ноль.</summary>
    public bool Clear()
    {
        if (Locked) return false;
        switch (Param.Kind)
        {
            case BrasanixParamKind.YesNo: Text = TypeNumber.Flag(false); return true;
            case BrasanixParamKind.Choice: Text = "(нет)"; return true;
            case BrasanixParamKind.Text: Text = string.Empty; return true;
            default: Text = TypeNumber.Text(0); return true;
        }
    }

    /// <summary>Возвращает значение к тому, что записано в семействе.</summary>
    public void Revert()
    {
        // Fields are set directly to skip the equality check in Text, so the reset always
        // notifies.
        _text = _saved;
        _bad = null;
        Fire();
    }

    /// <summary>Кладёт прочитанное без проверки.</summary>
    public void Load(string text)
    {
        // Used for values read back from the family; no type check and no error is kept.
        _text = text ?? string.Empty;
        _bad = null;
        Fire();
    }

    /// <summary>Число ячейки — тем же разбором, которым оно записывается.</summary>
    public double? Number() => Param.Numeric ? TypeNumber.Parse(_text) : null;

    private void Fail(string text, string reason)
    {
        // The rejected text stays visible in the cell next to its reason so the user can correct
        // it.
        _text = text;
        _bad = reason;
        Fire();
    }

    private void Fire()
    {
        // Every dependent property is raised on each edit, since Mark, Tip and Empty all derive
        // from text, saved value and error.
        foreach (var name in Watched)
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        // The row is told last so its counters read the cell's new state.
        _row?.Touch();
    }

    /// <summary>Свойства, о которых сообщается при любой правке.</summary>
    private static readonly string[] Watched =
    {
        nameof(Text),
        nameof(Saved),
        nameof(Bad),
        nameof(Flag),
        nameof(Mark),
        nameof(Wrong),
        nameof(Empty),
        nameof(Tip),
    };

    public event PropertyChangedEventHandler PropertyChanged;
}

/// <summary>Типоразмер = строка таблицы: имя и ячейки.</summary>
public sealed class TypeRow : INotifyPropertyChanged
{
    private readonly Action _changed;
    private string _name = string.Empty;
    private string _nameError;
    private bool _deleted;
    private bool _current;

    /// <summary>Место строки в таблице.</summary>
    public int Order;
    public bool IsNew;
    public string SavedName = string.Empty;

    /// <summary>Исходный типоразмер строки; пусто — нет.</summary>
    public string Source = string.Empty;

    public TypeRow(int columns, Action changed)
    {
        _changed = changed;
        // A negative column count gives an empty row instead of throwing.
        Cells = new ValueCell[Math.Max(0, columns)];
    }

    public ValueCell[] Cells { get; }

    /// <summary>
    /// Out-of-range indexes return null, so callers must handle a missing cell.
    /// </summary>
    public ValueCell this[int index] => index >= 0 && index < Cells.Length ? Cells[index] : null;

    public string Name
    {
        get => _name;
        set
        {
            // Names are trimmed, so " A " and "A" are the same name and setting one over the other
            // does nothing.
            var next = (value ?? string.Empty).Trim();
            if (string.Equals(_name, next, StringComparison.Ordinal)) return;
            _name = next;
            Fire(nameof(Name), nameof(Shown), nameof(NoName), nameof(Renamed), nameof(Changed), nameof(Mark), nameof(MarkTip));
            _changed?.Invoke();
        }
    }

    /// <summary>Имя для сетки: у типоразмера без имени стоит «(без имени)».</summary>
    public string Shown => _name.Length > 0 ? _name : "(без имени)";

    public bool NoName => _name.Length == 0;

    /// <summary>Почему имя не записать.</summary>
    public string NameError
    {
        get => _nameError;
        set { _nameError = string.IsNullOrWhiteSpace(value) ? null : value; Fire(nameof(NameError), nameof(NameWrong)); }
    }

    public bool NameWrong => _nameError != null;

    /// <summary>Строку отметили на удаление.</summary>
    public bool IsDeleted
    {
        get => _deleted;
        // No equality check here: every assignment notifies and calls the window callback.
        set { _deleted = value; Fire(nameof(IsDeleted), nameof(Changed), nameof(Mark), nameof(MarkTip)); _changed?.Invoke(); }
    }

    /// <summary>Текущий типоразмер — подсвечивается в сетке.</summary>
    public bool IsCurrent
    {
        get => _current;
        set { _current = value; Fire(nameof(IsCurrent)); }
    }

    /// <summary>Имя отличается от того, что лежит в семействе.</summary>
    public bool Renamed => !IsNew && !string.Equals(_name, SavedName, StringComparison.Ordinal);

    /// <summary>Сколько ячеек в строке ждут записи — переименование и новый типоразмер в это не входят.</summary>
    public int Dirty => Cells.Count(c => c is { Mark: true });

    /// <summary>Строку есть что записывать.</summary>
    public bool Changed => IsNew || IsDeleted || Renamed || Dirty > 0;

    /// <summary>Значок строки: карандаш — несохранённая правка, крест — удаляется, плюс — новый.</summary>
    public string Mark => IsNew ? "plus" : IsDeleted ? "x" : Changed ? "pencil" : string.Empty;

    public string MarkTip => IsNew ? "Новый типоразмер — появится по «Записать»"
        : IsDeleted ? "Удаляется по «Записать». Вернуть — в меню строки"
        : Changed ? "Есть незаписанные правки"
        : null;

    /// <summary>Ячейка изменилась — пересчитать правку и сообщить окну.</summary>
    public void Touch()
    {
        Fire(nameof(Dirty), nameof(Changed), nameof(Mark), nameof(MarkTip));
        _changed?.Invoke();
    }

    public event PropertyChangedEventHandler PropertyChanged;

    private void Fire(params string[] names)
    {
        foreach (var name in names) PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}

/// <summary>Столбец-значение: его параметр и шапка таблицы.</summary>
public sealed class ColumnHead : INotifyPropertyChanged
{
    private bool _active;
    private string _sort = string.Empty;
    public int Index;
    /// <summary>Подпись параметра.</summary>
    public string Title { get; set; } = string.Empty;

    /// <summary>Группа параметра в семействе.</summary>
    public string Group { get; set; } = string.Empty;

    /// <summary>Короткая подпись столбца.</summary>
    public string Caption { get; set; } = string.Empty;

    /// <summary>Первый столбец своей группы.</summary>
    public bool GroupStart { get; set; }

    public TypeParam Param;

    /// <summary>Значок сортировки: пусто — не отсортирован, иначе — направление сортировки.</summary>
    public string Sort
    {
        get => _sort;
        set { _sort = value ?? string.Empty; Fire(nameof(Sort), nameof(Sorted), nameof(SortIcon)); }
    }

    public bool Sorted => _sort.Length > 0;

    /// <summary>
    /// An unsorted column still shows the ascending icon; Sorted tells the two states apart.
    /// </summary>
    public string SortIcon => _sort.Length > 0 ? _sort : "sort-asc";

    /// <summary>Столбец не правится.</summary>
    public bool Locked { get; set; }

    /// <summary>Подсказка к столбцу.</summary>
    public string Tip { get; set; }
    public bool Active
    {
        get => _active;
        set { _active = value; Fire(nameof(Active)); }
    }

    public event PropertyChangedEventHandler PropertyChanged;

    private void Fire(params string[] names)
    {
        foreach (var name in names) PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}

/// <summary>Группа строк предпросмотра.</summary>
public sealed class PreviewGroup
{
    public List<PreviewLine> Lines { get; set; } = new();

    public string Name { get; set; }

    /// <summary>Итог группы.</summary>
    public string Summary { get; set; }
}

/// <summary>Строка предпросмотра: где, что было и что станет.</summary>
public sealed class PreviewLine
{
    /// <summary>Где меняется значение.</summary>
    public string Where { get; set; }

    /// <summary>Что было до.</summary>
    public string Was { get; set; }

    /// <summary>Что станет.</summary>
    public string Now { get; set; }

    public bool Paired { get; set; }

    /// <summary>Показывать ли пару «Было → Стало».</summary>
    public Visibility PairVisible => Paired ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>Знак состояния слева.</summary>
    public string Sign { get; set; }

    public Brush Tone { get; set; }
}
