// Стенд-ин API хоста (Autodesk.Revit.*): не настоящий Revit, только то, что вызывает код.
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    /// <summary>Доступна ли кнопка сейчас: хост спрашивает класс, названный в AvailabilityClassName.</summary>
    public interface IExternalCommandAvailability
    {
        bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories);
    }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public partial class ExternalCommandData
    {
        public UIApplication Application { get; set; }
    }

    public partial class UIApplication
    {
        public UIApplication(ApplicationServices.Application application) { Application = application; }

        public ApplicationServices.Application Application { get; }

        /// <summary>Стенд-ин: активный документ задаёт тот, кто его «открыл».</summary>
        public UIDocument ActiveUIDocument { get; set; }

        /// <summary>
        /// Settable and zero unless set. In Revit this handle is read-only and gives the main
        /// window.
        /// </summary>
        public IntPtr MainWindowHandle { get; set; } = IntPtr.Zero;

        public DockablePane GetDockablePane(DockablePaneId id) => new DockablePane(id);

        public UIDocument OpenAndActivateDocument(string fileName)
        {
            var doc = Application.OpenDocumentFile(fileName);
            return ActiveUIDocument = new UIDocument(doc);
        }
    }

    public partial class UIDocument
    {
        public UIDocument(Document document) { Document = document; }

        public Document Document { get; }
        public Selection.Selection Selection { get; } = new Selection.Selection();

        /// <summary>Стенд-ин: вида нет — показывать элементы негде.</summary>
        public void ShowElements(ICollection<ElementId> elementIds) { }
        /// <summary>
        /// Empty body: nothing is redrawn, unlike Revit, which refreshes the active view.
        /// </summary>
        public void RefreshActiveView() { }
    }

    [Flags]
    public enum TaskDialogCommonButtons { None = 0, Ok = 1, Yes = 2, No = 4, Cancel = 8, Retry = 16, Close = 32 }

    public enum TaskDialogResult { None = 0, Ok = 1, Cancel = 2, Retry = 4, Yes = 6, No = 7, Close = 8 }

    /// <summary>Стенд-ин: диалог не показывается — он записывается в Shown; ответ — кнопка по умолчанию.</summary>
    public partial class TaskDialog
    {
        public TaskDialog(string title) { Title = title; }

        public string Title { get; }
        public string MainInstruction { get; set; }
        public string MainContent { get; set; }
        public TaskDialogCommonButtons CommonButtons { get; set; }
        public TaskDialogResult DefaultButton { get; set; }

        public static List<TaskDialog> Shown { get; } = new List<TaskDialog>();

        public TaskDialogResult Show()
        {
            lock (Shown) Shown.Add(this);
            return DefaultButton != TaskDialogResult.None ? DefaultButton : TaskDialogResult.Close;
        }
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public partial class Selection
    {
        /// <summary>Стенд-ин: вида нет — выделять не в чем.</summary>
        public void SetElementIds(ICollection<ElementId> elementIds) { }
    }
}
