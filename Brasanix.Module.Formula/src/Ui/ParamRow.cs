/*
 * View-model rows for the formula editor's parameter list, their collapsible groups, and the
 * per-type rows of a before/after matrix. ParamRow and ParamGroup raise PropertyChanged for their
 * mutable backing fields and also for the computed properties derived from them. As a result, a
 * binding to Strike, DeleteTitle, HasWhy or Chevron refreshes when the flag or text behind it
 * changes. TypeRow, and auto-properties such as Name, CanCopy and CanDelete, never notify.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;

namespace Brasanix.Module.Formula.Ui
{
    /// <summary>
    /// Строка редактора формул: знак, значение и причина вместе с их кистями.
    /// </summary>
    public class ParamRow : INotifyPropertyChanged
    {
        public string Name { get; set; }
        public ParamGroup Sect { get; set; }            // принадлежность — группа
        public string Tip { get; set; }
        /// <summary>
        /// This is computed from Name and is not re-announced when Name changes.
        /// </summary>
        public string InsertTitle => "Вставить «" + Name + "» в формулу";

        public bool   CanCopy   { get; set; }
        public string CopyTitle => "Копия «" + Name + "» — тот же род, группа и формула";

        // — удаление параметра из семейства
        public bool   CanDelete { get; set; }
        private bool _deleted;
        public bool   IsDeleted
        {
            get { return _deleted; }
            // Three notifications are raised because Strike and DeleteTitle are both derived from
            // _deleted.
            set { _deleted = value; Fire("IsDeleted"); Fire("Strike"); Fire("DeleteTitle"); }
        }
        /// <summary>
        /// A null decoration means the text is drawn without a strike.
        /// </summary>
        public TextDecorationCollection Strike => _deleted ? TextDecorations.Strikethrough : null;
        public string DeleteTitle => _deleted ? "Не удалять «" + Name + "»"
                                              : "Удалить «" + Name + "» из семейства";

        private string _mark = "", _value = "", _why = "";
        public  string Mark { get { return _mark; } set { _mark = value; Fire("Mark"); } }
        public  string Value { get { return _value; } set { _value = value; Fire("Value"); } }
        /// <summary>
        /// Unlike Mark and Value, Why turns null into an empty string. HasWhy is announced
        /// alongside it, because HasWhy is false for that empty string.
        /// </summary>
        public  string Why  { get { return _why; }  set { _why = value ?? ""; Fire("Why"); Fire("HasWhy"); } }
        public  bool   HasWhy { get { return !string.IsNullOrEmpty(_why); } }

        private Brush _markBrush, _valueBrush, _rowBrush;
        /// <summary>
        /// Each setter raises PropertyChanged with its own property name, even when the brush is
        /// unchanged.
        /// </summary>
        public  Brush MarkBrush  { get { return _markBrush; }  set { _markBrush = value;  Fire("MarkBrush"); } }
        public  Brush ValueBrush { get { return _valueBrush; } set { _valueBrush = value; Fire("ValueBrush"); } }
        public  Brush RowBrush   { get { return _rowBrush; }   set { _rowBrush = value;   Fire("RowBrush"); } }

        public event PropertyChangedEventHandler PropertyChanged;
        private void Fire(string p) { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p)); }
    }

    public class ParamGroup : INotifyPropertyChanged
    {
        public string Title { get; set; } = "";
        private bool _collapsed;
        /// <summary>
        /// Chevron is announced alongside Collapsed because it is derived from the same flag.
        /// </summary>
        public bool   Collapsed { get { return _collapsed; } set { _collapsed = value; Fire("Collapsed"); Fire("Chevron"); } }
        /// <summary>
        /// The result is "chevron-right" when the group is collapsed and "chevron-down" when it is
        /// expanded.
        /// </summary>
        public string Chevron => _collapsed ? "chevron-right" : "chevron-down";
        /// <summary>
        /// Anything that shows the group as text gets its Title.
        /// </summary>
        public override string ToString() { return Title; }
        public event PropertyChangedEventHandler PropertyChanged;
        private void Fire(string p) { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p)); }
    }

    /// <summary>Один тип в матрице: имя и формулы до/после.</summary>
    public class TypeRow
    {
        public string Name { get; set; }
        /// <summary>
        /// Next and Prev hold the formulas after and before the edit.
        /// </summary>
        public string Next { get; set; }
        public string Prev { get; set; }
        public Brush NextBrush { get; set; }
        public Brush NameBrush { get; set; }
        public Brush RowBrush  { get; set; }
    }
}
