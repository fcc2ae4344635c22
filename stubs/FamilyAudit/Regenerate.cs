// Стенд-ин API хоста (Autodesk.Revit.*): не настоящий Revit, только то, что вызывает код.
using System;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        /// <summary>
        /// Стенд-ин пересборки: формул не считает и не рисует. Падает, как Revit на невыполнимых
        /// ограничениях, когда размер с меткой при значении текущего типа не длиннее своего минимума.
        /// </summary>
        public void Regenerate()
        {
            var type = FamilyManager?.CurrentType;
            if (type == null) return;
            foreach (var dim in Elements.OfType<Dimension>().Where(d => d.FamilyLabel != null))
            {
                double? value = type.AsDouble(dim.FamilyLabel);
                if (value != null && value.Value <= dim.Minimum)
                    throw new InvalidOperationException("Ограничения не выполняются: размер «" + dim.FamilyLabel.Definition.Name + "»");
            }
        }
    }
}
