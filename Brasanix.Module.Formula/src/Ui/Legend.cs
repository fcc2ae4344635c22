/*
 * Plain view-model classes for the formula editor's palette, insert table, calculation-order
 * chips, preview table and key-selection prompts. Most are property bags with no change
 * notification. Only StepChip and KeyPick implement INotifyPropertyChanged, and each raises it for
 * a single property, Active and Param respectively. For every other property, bindings see a
 * change only when the whole object is replaced.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace Brasanix.Module.Formula.Ui
{
    public class PaletteGroup
    {
        public string Name { get; set; }
        public List<PaletteItem> Items { get; set; } = new List<PaletteItem>();
    }
    public class PaletteItem
    {
        public string Label { get; set; }
        public string Hint { get; set; }
        public string Insert { get; set; }
        public bool   IsWizard { get; set; }
    }
    public class DownItem
    {
        public string Name { get; set; }
        public string Formula { get; set; }
    }
    /// <summary>Строка таблицы вставки: наименование, пояснение.</summary>
    public class InsertItem
    {
        public string Name { get; set; }
        public string Meta { get; set; }
    }
    /// <summary>Кружок последовательности вычислений: номер выполнения → параметр.</summary>
    public class StepChip : INotifyPropertyChanged
    {
        public int    Index    { get; set; }
        public string Name     { get; set; }
        /// <summary>
        /// Number is one-based, so Index 0 shows "1". Changing Index does not raise a notification.
        /// </summary>
        public string Number   => (Index + 1).ToString();
        private bool _active;
        /// <summary>
        /// Each set raises PropertyChanged, even when the value is unchanged.
        /// </summary>
        public bool Active { get { return _active; } set { _active = value; Fire("Active"); } }
        public event PropertyChangedEventHandler PropertyChanged;
        private void Fire(string p) { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p)); }
    }
    public class PreviewCell
    {
        public string Text { get; set; }
        public bool   IsKey { get; set; }
        public bool   IsValue { get; set; }
    }
    public class PreviewRow
    {
        public string   Number { get; set; }
        public bool     Hit { get; set; }
        public List<PreviewCell> Cells { get; set; } = new List<PreviewCell>();
    }
    /// <summary>Запрос на выбор: колонка, варианты и параметр. <see cref="Param"/> уведомляет о смене.</summary>
    public class KeyPick : INotifyPropertyChanged
    {
        public string       Column { get; set; }
        public List<string> Choices { get; set; } = new List<string>();
        private string _param = "";
        /// <summary>
        /// A null value is stored as an empty string, and the change is still announced.
        /// </summary>
        public string Param { get { return _param; } set { _param = value ?? ""; Fire("Param"); } }
        public string       Unit { get; set; }
        public event PropertyChangedEventHandler PropertyChanged;
        private void Fire(string p) { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p)); }
    }
}
