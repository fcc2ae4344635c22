// Стенд-ин API хоста (Autodesk.Revit.*): не настоящий Revit, только то, что вызывает код.
// Временно, пока stubs/FamilyAudit (владелец GenericForm) не в main: тот же член, удалить при слиянии.
namespace Autodesk.Revit.DB
{
    public partial class GenericForm : Element
    {
        public bool Visible { get; set; } = true;
    }
}
