/*
 * Marks a command class for placement on a ribbon tab. The panel and title are fixed by the
 * constructor, and the other properties are optional named settings. Only one may sit on a class,
 * and subclasses do not inherit it.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Brasanix.Core.Ui;

namespace Brasanix.Core
{
    /// <summary>
    /// Описание команды для размещения на вкладке: панель, заголовок, подсказки, значок и порядок.
    /// </summary>
    [System.AttributeUsage(System.AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public sealed class BrasanixCommandAttribute : Attribute
    {
        public BrasanixCommandAttribute(BrasanixPanel panel, string title)
        {
            Panel = panel;
            Title = title;
        }

        public BrasanixPanel Panel { get; }
        public BrasanixScope Scope { get; set; }

        public string Title { get; }
        public string Tooltip { get; set; }
        public string LongDescription { get; set; }
        public string Icon { get; set; }
        /// <summary>
        /// Order is 100 unless the attribute sets it.
        /// </summary>
        public int Order { get; set; } = 100;
        public string Group { get; set; }
        public bool Small { get; set; }
        public bool DebugOnly { get; set; }
    }
}
