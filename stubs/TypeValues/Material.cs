// Стенд-ин API хоста (Autodesk.Revit.*): не настоящий Revit, только то, что вызывает код.
namespace Autodesk.Revit.DB
{
    /// <summary>Материал документа: значение параметра-выбора по имени.</summary>
    public partial class Material : Element { }
}
