// Стенд-ин API хоста (Autodesk.Revit.*): не настоящий Revit, только то, что вызывает код.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public partial class FamilyParameter
    {
        internal readonly List<Parameter> Associations = new List<Parameter>();

        /// <summary>Параметры элементов (форм, вложенных), привязанные к этому параметру семейства.</summary>
        public ParameterSet AssociatedParameters => new ParameterSet(Associations);
    }

    public partial class FamilyManager
    {
        public FamilyParameter GetAssociatedFamilyParameter(Parameter elementParameter)
        {
            if (elementParameter == null) throw new ArgumentNullException(nameof(elementParameter));
            return elementParameter.Associated;
        }

        /// <summary>Привязывает параметр элемента к параметру семейства; null снимает привязку.</summary>
        public void AssociateElementParameterToFamilyParameter(Parameter elementParameter, FamilyParameter familyParameter)
        {
            if (elementParameter == null) throw new ArgumentNullException(nameof(elementParameter));
            var old = elementParameter.Associated;
            old?.Associations.Remove(elementParameter);
            elementParameter.Associated = familyParameter;
            familyParameter?.Associations.Add(elementParameter);
            Document.Undoable(() =>
            {
                familyParameter?.Associations.Remove(elementParameter);
                elementParameter.Associated = old;
                old?.Associations.Add(elementParameter);
            });
        }
    }
}
