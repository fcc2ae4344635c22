// Стенд-ин API хоста (Autodesk.Revit.*): не настоящий Revit, только то, что вызывает код.
using System;

namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        /// <summary>
        /// Стенд-ин: почему геометрия не перестраивается при нынешних значениях, или null — всё строится.
        /// Формул и геометрии стенд-ин не считает, поэтому правило задаёт тест.
        /// </summary>
        public Func<Document, string> RebuildFailure { get; set; }

        // Commit перестраивает документ: ошибка перестроения идёт препроцессору сообщением об ошибке.
        partial void BeforeCommit()
        {
            string why = RebuildFailure?.Invoke(this);
            if (why != null) PostFailure(FailureSeverity.Error, why);
        }
    }
}
