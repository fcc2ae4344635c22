using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Brasanix.Core
{
    /// <summary>Кнопка команды с Scope = Family: доступна только в документе семейства.</summary>
    public class FamilyOnlyAvailability : IExternalCommandAvailability
    {
        public bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories)
            => applicationData?.ActiveUIDocument?.Document?.IsFamilyDocument == true;
    }

    /// <summary>Кнопка команды с Scope = Project: доступна только в проекте.</summary>
    public class ProjectOnlyAvailability : IExternalCommandAvailability
    {
        public bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories)
            => applicationData?.ActiveUIDocument?.Document?.IsFamilyDocument == false;
    }
}
