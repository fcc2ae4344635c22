/*
 * View-model rows for the parameter table, each raising PropertyChanged so that bindings follow
 * edits. Parameter rows keep the current value next to a base value. Differs compares the two, and
 * Restate turns that result plus the broken and waiting flags into State and the «было …» text,
 * then calls the owner's Touched callback. A user edit runs value setter → Edit → Restate →
 * Edited. Rebase accepts the current value as the new base, Restore returns to the base, and
 * Reload takes a changed document value as the base. FormulaRow and TypeItem are display-only
 * rows, and FlexFormat parses typed numbers loosely.
 */
using Autodesk.Revit.UI;
using Brasanix.Core.Ui;
using Brasanix.Module.Flex.Engine;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;

namespace Brasanix.Module.Flex.Ui {

    /// <summary>Строка табличной части — либо заголовок группы, либо вопрос.</summary>
    public abstract class Row : INotifyPropertyChanged {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Copies the handler into a local first, so the null check and the call see the same
        /// delegate.
        /// </summary>
        protected void Changed(string name) {
            var handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(name));
        }
    }

    /// <summary>Заголовок группы в табличной части.</summary>
    public sealed class GroupRow : Row {
        /// <summary>
        /// Groups start expanded.
        /// </summary>
        private bool _open = true;

        public string Title { get; set; } = string.Empty;
        public string Hint { get; set; } = string.Empty;
        public int Count { get; set; }
        public bool HasHint { get { return Hint.Length > 0; } }
        public bool Flat { get; set; }

        public bool Open {
            get { return _open; }
            // No equality check: every set notifies. Chevron is raised too because it is derived
            // from Open.
            set { _open = value; Changed("Open"); Changed("Chevron"); }
        }

        public string Chevron { get { return Open ? "chevron-down" : "chevron-right"; } }
    }

    /// <summary>Строка-пояснение.</summary>
    public sealed class NoteRow : Row {
        public string Text { get; set; } = string.Empty;
    }

    /// <summary>Строка с редактируемым параметром: состояние, прежнее значение, подсказка.</summary>
    public abstract class ParamRow : Row {
        private bool _selected;
        private bool _broken;
        private bool _waiting;
        private string _state = string.Empty;
        private string _was = string.Empty;

        /// <summary>
        /// Owner callback run at the end of every Restate, so it also follows changes to IsBroken
        /// and IsWaiting and calls to Rebase and Reload.
        /// </summary>
        internal Action Touched;
        /// <summary>
        /// Owner callback run only from Edit, that is after a value setter. Rebase, Reload and the
        /// broken or waiting flags never reach it.
        /// </summary>
        internal Action<ParamRow> Edited;

        protected ParamRow(FlexParam p) {
            // A null parameter throws, so Param is never null on a parameter row.
            Param = p ?? throw new ArgumentNullException("p");
        }

        public FlexParam Param { get; }
        public string Name { get { return Param.Name; } }

        public abstract bool Differs { get; }
        protected abstract string Base { get; }
        public abstract object Original { get; }
        public abstract void Restore();
        public abstract void Rebase();
        public abstract void Reload(FlexParam fresh);

        /// <summary>
        /// Restate runs first so that the Edited handler already sees the new State and Was.
        /// </summary>
        protected void Edit() {
            Restate();
            var edited = Edited;
            if (edited != null) edited(this);
        }

        public bool IsBroken {
            get { return _broken; }
            // No equality check: setting the same flag still recomputes State and calls Touched.
            set { _broken = value; Restate(); }
        }

        public bool IsWaiting {
            get { return _waiting; }
            set { _waiting = value; Restate(); }
        }

        protected void Restate() {
            // Priority is bad, then wait, then changed. A broken row that also differs shows
            // «bad», while Was still reports the old value.
            State = _broken ? "bad" : _waiting ? "wait" : Differs ? "changed" : string.Empty;
            // Was follows Differs alone. For example, a size moved off 900 with unit мм shows
            // «было 900 мм».
            Was = Differs ? "было " + Base : string.Empty;
            var touched = Touched;
            if (touched != null) touched();
        }

        public string Title {
            get {
                // Tooltip text with one item per line: the name, instance or type, a shared
                // marker, and any lock note.
                var lines = new List<string> { Param.Name };
                lines.Add(Param.IsInstance ? "Экземплярный параметр" : "Типовой параметр");
                if (Param.IsShared) lines.Add("Общий параметр");
                if (Param.Locked.Length > 0) lines.Add(Param.Locked);
                return string.Join(Environment.NewLine, lines);
            }
        }

        public string State {
            get { return _state; }
            // Null is stored as empty. StateHint is raised as well because it is derived from the
            // state.
            set { _state = value ?? string.Empty; Changed("State"); Changed("StateHint"); }
        }

        public string StateHint {
            get {
                // Any state other than the three known ones returns null, not an empty string.
                switch (_state) {
                    case "bad":     return "Ошибка: геометрия не перестраивается";
                    case "wait":    return "Перестроение ещё не применено";
                    case "changed": return "Изменено в этой сессии";
                    default:        return null;
                }
            }
        }

        public string Was {
            get { return _was; }
            // HasWas is raised alongside because it is derived from the text length.
            set { _was = value ?? string.Empty; Changed("Was"); Changed("HasWas"); }
        }

        public bool HasWas { get { return _was.Length > 0; } }

        public bool Selected {
            get { return _selected; }
            set { _selected = value; Changed("Selected"); }
        }

        public bool Editable { get { return Param.Editable; } }
    }

    /// <summary>Запись под размер: длина, шаг, поиск границ.</summary>
    public sealed class DimRow : ParamRow {
        private double _value;
        private double _lo;
        private double _hi;
        /// <summary>
        /// Value last known to be in the document. Reload compares fresh values against this, not
        /// against the current or base value.
        /// </summary>
        private double _applied;
        private bool _hasApplied;
        private double _breakAt;
        private bool _hasBreak;
        private double _breakLo;
        private bool _hasBreakLo;
        private double _zoneLo;
        private double _zoneHi;
        private bool _hasZone;
        private bool _canRestore;
        private bool _searching;
        /// <summary>
        /// Baseline for Differs and the «было» text; Rebase and Reload move it.
        /// </summary>
        private double _base;
        internal Action<DimRow> BoundsEdited;
        private string _message = string.Empty;
        private string _messageHint = string.Empty;
        private string _tone = string.Empty;

        public DimRow(FlexParam p) : base(p) {
            // Current, base and applied all start at the parameter's number, so a new row does not
            // differ.
            _value = p.Number;
            _base = p.Number;
            _applied = p.Number;
            _lo = p.Lo;
            _hi = p.Hi;
        }

        /// <summary>
        /// Differences within 1e-9 count as equal.
        /// </summary>
        public override bool Differs { get { return Math.Abs(_value - _base) > 1e-9; } }
        protected override string Base { get { return FlexFormat.Number(_base) + (Unit.Length > 0 ? " " + Unit : string.Empty); } }
        public override object Original { get { return _base; } }
        public override void Restore() { Value = _base; }

        public override void Reload(FlexParam fresh) {
            if (fresh == null) return;
            // A fresh value equal to _applied is ignored. Otherwise base and applied take the
            // fresh value while the current value stays. With applied 900, value 900 and fresh
            // 950, the row now differs and shows «было 950».
            if (FlexNumber.Same(fresh.Number, _applied)) return;
            _base = fresh.Number;
            _applied = fresh.Number;
            Restate();
        }
        public override void Rebase() { _base = _value; Restate(); }

        public string Unit { get { return Param.Unit; } }
        public double Step { get { return Param.Step; } }

        public double Value {
            get { return _value; }
            set {
                // Moves under 1e-9 are dropped, so they raise nothing and do not count as an edit.
                if (Math.Abs(_value - value) < 1e-9) return;
                _value = value;
                Changed("Value");
                Changed("ValueText");
                Edit();
            }
        }

        public string ValueText {
            get { return FlexFormat.Number(_value); }
            set {
                double number;
                // Unparsable text re-raises ValueText so the binding shows the current value
                // again. Parsed text goes through Value and its 1e-9 check.
                if (FlexFormat.TryNumber(value, out number)) Value = number;
                else Changed("ValueText");
            }
        }

        public double Lo {
            get { return _lo; }
            set {
                if (Math.Abs(_lo - value) < 1e-9) return;
                _lo = value;
                Changed("Lo");
                Changed("LoText");
                // Every real bound change passes through Fit, which may in turn change Value.
                Fit();
            }
        }

        public double Hi {
            get { return _hi; }
            set {
                if (Math.Abs(_hi - value) < 1e-9) return;
                _hi = value;
                Changed("Hi");
                Changed("HiText");
                Fit();
            }
        }

        /// <summary>Возвращает значение внутрь новых границ.</summary>
        private void Fit() {
            // BoundsEdited runs before any clamping, even when the new bounds are inverted.
            var bounds = BoundsEdited;
            if (bounds != null) bounds(this);
            // Equal or inverted bounds leave the value as it is.
            if (_hi <= _lo) return;
            // Clamping goes through the Value setter, so it counts as an edit. With value 1200 and
            // Hi set to 1000, the value becomes 1000 and Edited fires.
            if (_value < _lo) Value = _lo;
            else if (_value > _hi) Value = _hi;
        }

        /// <summary>Ставит границы и подтягивает значение в них, не отмечая это как правку.</summary>
        public void SetBounds(double lo, double hi) {
            // Inverted or equal bounds are ignored outright, with no notifications.
            if (hi <= lo) return;
            _lo = lo;
            _hi = hi;
            Changed("Lo");
            Changed("Hi");
            Changed("LoText");
            Changed("HiText");
            // Writes the backing field, so Edit, Restate and the Edited and Touched callbacks are
            // skipped. Value and ValueText are raised even when nothing moved.
            if (_value < _lo) _value = _lo;
            else if (_value > _hi) _value = _hi;
            Changed("Value");
            Changed("ValueText");
        }

        public string LoText {
            get { return FlexFormat.Number(_lo); }
            set {
                double number;
                if (FlexFormat.TryNumber(value, out number)) Lo = number;
                else Changed("LoText");
            }
        }

        public string HiText {
            get { return FlexFormat.Number(_hi); }
            set {
                double number;
                if (FlexFormat.TryNumber(value, out number)) Hi = number;
                else Changed("HiText");
            }
        }

        /// <summary>Значение, которое фактически лежит в документе.</summary>
        public double Applied { get { return _applied; } set { _applied = value; Changed("Applied"); } }
        /// <summary>
        /// Each Has* flag is stored apart from the value it qualifies. None of this row's own
        /// methods set these flags or the values next to them.
        /// </summary>
        public bool HasApplied { get { return _hasApplied; } set { _hasApplied = value; Changed("HasApplied"); } }
        /// <summary>Где параметр перестаёт строиться.</summary>
        public double BreakAt { get { return _breakAt; } set { _breakAt = value; Changed("BreakAt"); } }
        public bool HasBreak { get { return _hasBreak; } set { _hasBreak = value; Changed("HasBreak"); } }
        /// <summary>Ниже какого значения параметр перестаёт строиться.</summary>
        public double BreakLo { get { return _breakLo; } set { _breakLo = value; Changed("BreakLo"); } }
        public bool HasBreakLo { get { return _hasBreakLo; } set { _hasBreakLo = value; Changed("HasBreakLo"); } }
        public double ZoneLo { get { return _zoneLo; } set { _zoneLo = value; Changed("ZoneLo"); } }
        public double ZoneHi { get { return _zoneHi; } set { _zoneHi = value; Changed("ZoneHi"); } }
        public bool HasZone { get { return _hasZone; } set { _hasZone = value; Changed("HasZone"); } }
        public string Message {
            get { return _message; }
            set { _message = value ?? string.Empty; Changed("Message"); Changed("HasMessage"); }
        }
        /// <summary>
        /// Derived from Message, whose setter raises it on every set.
        /// </summary>
        public bool HasMessage { get { return _message.Length > 0; } }
        public string MessageHint {
            get { return _messageHint; }
            set { _messageHint = value ?? string.Empty; Changed("MessageHint"); }
        }
        public string Tone {
            get { return _tone; }
            set { _tone = value ?? string.Empty; Changed("Tone"); }
        }
        public bool CanRestore { get { return _canRestore; } set { _canRestore = value; Changed("CanRestore"); } }
        /// <summary>
        /// Plain auto property: changing it raises no notification.
        /// </summary>
        public double RestoreTo { get; set; }
        public bool Searching { get { return _searching; } set { _searching = value; Changed("Searching"); } }

    }

    /// <summary>Флажок.</summary>
    public sealed class BoolRow : ParamRow {
        private bool _flag;
        private bool _base;

        public BoolRow(FlexParam p) : base(p) {
            _flag = p.Flag;
            _base = p.Flag;
        }

        public bool Flag {
            get { return _flag; }
            // No equality check: setting the same flag still raises Word and runs Edit.
            set { _flag = value; Changed("Flag"); Changed("Word"); Edit(); }
        }

        public string Word { get { return _flag ? "Да" : "Нет"; } }
        public override bool Differs { get { return _flag != _base; } }
        protected override string Base { get { return _base ? "Да" : "Нет"; } }
        public override object Original { get { return _base; } }
        public override void Restore() { Flag = _base; }
        public override void Rebase() { _base = _flag; Restate(); }

        public override void Reload(FlexParam fresh) {
            if (fresh == null) return;
            // Compares the fresh flag with the current one, not with the base. With base true,
            // current false and fresh false, nothing changes and Differs stays true.
            if (fresh.Flag == _flag) return;
            _base = fresh.Flag;
            Restate();
        }
    }

    /// <summary>Целое с шагом.</summary>
    public sealed class IntRow : ParamRow {
        private int _value;
        private int _base;

        public IntRow(FlexParam p) : base(p) {
            // The number is rounded with Math.Round's default, so halves go to the even neighbour.
            _value = (int)Math.Round(p.Number);
            _base = _value;
        }

        public override bool Differs { get { return _value != _base; } }
        protected override string Base { get { return _base.ToString(System.Globalization.CultureInfo.CurrentCulture); } }
        /// <summary>
        /// Boxed as a double, like DimRow's Original.
        /// </summary>
        public override object Original { get { return (double)_base; } }
        public override void Restore() { Value = _base; }

        public override void Reload(FlexParam fresh) {
            if (fresh == null) return;
            int now = (int)Math.Round(fresh.Number);
            // As in BoolRow, a fresh value equal to the current one leaves the base untouched.
            if (now == _value) return;
            _base = now;
            Restate();
        }

        public override void Rebase() { _base = _value; Restate(); }

        public int Value {
            get { return _value; }
            set {
                // Clamps to the parameter's Lo and Hi before truncating to int. For example, Lo 1,
                // Hi 10 and input 15 give 10; the clamped result is what gets compared and stored.
                var v = (int)Math.Max(Param.Lo, Math.Min(Param.Hi, value));
                if (_value == v) return;
                _value = v;
                Changed("Value");
                Changed("ValueText");
                // CanLess and CanMore depend on the value, so they are raised with it.
                Changed("CanLess");
                Changed("CanMore");
                Edit();
            }
        }

        public string ValueText {
            get { return _value.ToString(System.Globalization.CultureInfo.CurrentCulture); }
            set {
                int number;
                // Parses an integer in the current culture after trimming. Null counts as empty
                // and fails, which re-raises ValueText so the binding shows the current value
                // again.
                if (int.TryParse((value ?? string.Empty).Trim(), System.Globalization.NumberStyles.Integer,
                                 System.Globalization.CultureInfo.CurrentCulture, out number)) Value = number;
                else Changed("ValueText");
            }
        }

        public bool CanLess { get { return Editable && _value > Param.Lo; } }
        public bool CanMore { get { return Editable && _value < Param.Hi; } }
    }

    /// <summary>Выбор из списка вариантов.</summary>
    public sealed class ChoiceRow : ParamRow {
        private string _text;
        private string _base;

        public ChoiceRow(FlexParam p) : base(p) {
            _text = p.Text;
            _base = p.Text;
            // Options start with the current choice alone.
            Options.Add(p.Text);
        }

        public ObservableCollection<string> Options { get; } = new ObservableCollection<string>();

        public string Text {
            get { return _text; }
            // No equality check: choosing the same option again still runs Edit.
            set { _text = value ?? string.Empty; Changed("Text"); Edit(); }
        }

        public override bool Differs { get { return !string.Equals(_text, _base, StringComparison.Ordinal); } }
        protected override string Base { get { return _base; } }
        public override object Original { get { return _base; } }
        public override void Restore() { Text = _base; }
        public override void Rebase() { _base = _text; Restate(); }

        public override void Reload(FlexParam fresh) {
            if (fresh == null) return;
            if (string.Equals(fresh.Text, _text, StringComparison.Ordinal)) return;
            _base = fresh.Text;
            // A new base from the document is added to Options if it is missing, so the list holds
            // it.
            if (!Options.Contains(_base)) Options.Add(_base);
            Restate();
        }
    }

    /// <summary>Текст.</summary>
    public sealed class TextRow : ParamRow {
        private string _text;
        private string _base;

        public TextRow(FlexParam p) : base(p) {
            _text = p.Text;
            _base = p.Text;
        }

        public string Text {
            get { return _text; }
            set { _text = value ?? string.Empty; Changed("Text"); Edit(); }
        }

        public override bool Differs { get { return !string.Equals(_text, _base, StringComparison.Ordinal); } }
        /// <summary>
        /// An empty base is shown as «пусто» in the «было» text.
        /// </summary>
        protected override string Base { get { return _base.Length > 0 ? _base : "пусто"; } }
        public override object Original { get { return _base; } }
        public override void Restore() { Text = _base; }
        public override void Rebase() { _base = _text; Restate(); }

        public override void Reload(FlexParam fresh) {
            if (fresh == null) return;
            if (string.Equals(fresh.Text, _text, StringComparison.Ordinal)) return;
            _base = fresh.Text;
            Restate();
        }
    }

    /// <summary>Вычисляемая запись — только читается.</summary>
    public sealed class FormulaRow : Row {
        private string _value;

        /// <summary>
        /// Derives from Row rather than ParamRow, so it has no base value, no state and no
        /// callbacks.
        /// </summary>
        public FormulaRow(FlexParam p) {
            Param = p ?? throw new ArgumentNullException("p");
            _value = Show(p);
        }

        public FlexParam Param { get; }
        public string Name { get { return Param.Name; } }
        public string Title { get { return "= " + Param.Formula + Environment.NewLine + "Клик — открыть в редакторе формул"; } }

        public string Value {
            get { return _value; }
            set { _value = value ?? string.Empty; Changed("Value"); }
        }

        /// <summary>Подтягивает свежее значение из документа.</summary>
        public void Update(FlexParam fresh) {
            if (fresh == null) return;
            // Writes the fresh number and text into this row's own Param object, then recomputes
            // the display.
            Param.Number = fresh.Number;
            Param.Text = fresh.Text;
            Value = Show(fresh);
        }

        private static string Show(FlexParam p) {
            // Text takes precedence over the number. A number gets a space and its unit appended
            // when a unit is set.
            if (p.Text.Length > 0) return p.Text;
            string number = FlexFormat.Number(p.Number);
            return p.Unit.Length > 0 ? number + " " + p.Unit : number;
        }
    }

    /// <summary>Вариант в списке; отметка показывает, какой сейчас.</summary>
    public sealed class TypeItem : Row {
        private bool _current;
        private string _broken = string.Empty;

        /// <summary>
        /// A null name becomes empty.
        /// </summary>
        public TypeItem(string name) { Name = name ?? string.Empty; }

        public string Name { get; }
        public bool Current { get { return _current; } set { _current = value; Changed("Current"); } }

        /// <summary>Непустой текст показывается вместо обычной подсказки.</summary>
        public string Broken {
            get { return _broken; }
            // Title and IsBroken are raised too, since both derive from Broken.
            set { _broken = value ?? string.Empty; Changed("Broken"); Changed("IsBroken"); Changed("Title"); }
        }

        public bool IsBroken { get { return _broken.Length > 0; } }
        public string Title { get { return IsBroken ? _broken : "Переключить на " + Name; } }
    }

    internal static class FlexFormat {
        public static string Number(double value) {
            return FlexNumber.Text(value);
        }

        public static bool TryNumber(string text, out double value) {
            value = 0;
            // Null or blank text fails, with value 0.
            if (string.IsNullOrWhiteSpace(text)) return false;
            // Ordinary, no-break (U+00A0) and narrow no-break (U+202F) spaces are removed, so
            // grouped input such as «1 234» parses.
            string cleaned = text.Replace(" ", string.Empty).Replace("\u00A0", string.Empty)
                                 .Replace("\u202F", string.Empty).Trim();
            string separator = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
            // Both '.' and ',' become the culture's decimal separator, so «1,5» and «1.5» parse
            // alike. Text holding both, such as «1,234.5», ends up with two separators and fails.
            cleaned = cleaned.Replace(".", separator).Replace(",", separator);
            return double.TryParse(cleaned, System.Globalization.NumberStyles.Float,
                                   System.Globalization.CultureInfo.CurrentCulture, out value);
        }
    }
}
