/*
 * Plain data row for a dropdown list: its kind, name, meta text, the text to insert and a brush.
 */
using Brasanix.Core;

namespace Brasanix.Module.Formula.Ui
{
    /// <summary>Одна строка падающего списка.</summary>
    public class AcItem
    {
        public string Kind   { get; set; }
        public string Name   { get; set; }
        public string Meta   { get; set; }
        public string Insert { get; set; }

        public System.Windows.Media.Brush Tone { get; set; }
    }
}
