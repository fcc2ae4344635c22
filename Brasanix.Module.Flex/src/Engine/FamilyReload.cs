using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Brasanix.Core;

namespace Brasanix.Module.Flex.Engine
{
    /// <summary>
    /// «Записать в типоразмер»: семейство уходит обратно в проект, из которого его открыли.
    /// </summary>
    public static class FamilyReload
    {
        /// <summary>
        /// The open project that holds a family of this name, or null when the family was opened
        /// from a file and has nowhere to go.
        /// </summary>
        public static Document Parent(UIApplication app, Document familyDoc)
        {
            if (app == null || familyDoc == null || !familyDoc.IsFamilyDocument)
            {
                return null;
            }

            string name = familyDoc.Title ?? string.Empty;
            if (name.EndsWith(".rfa", StringComparison.OrdinalIgnoreCase))
            {
                name = name.Substring(0, name.Length - 4);
            }

            try
            {
                foreach (Document doc in app.Application.Documents)
                {
                    if (doc == null || doc.IsFamilyDocument)
                    {
                        continue;
                    }

                    if (new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>()
                        .Any(f => string.Equals(f.Name, name, StringComparison.Ordinal)))
                    {
                        return doc;
                    }
                }
            }
            catch (Exception error)
            {
                BrasanixLog.Write("flex: проект-родитель не нашёлся — " + error.Message);
            }

            return null;
        }

        /// <summary>Null when the family went in; otherwise the reason, for the note.</summary>
        public static string Into(Document familyDoc, Document project)
        {
            if (familyDoc == null || project == null)
            {
                return "Загружать некуда: проекта нет";
            }

            try
            {
                // The family in the project is replaced together with its parameter values.
                Family family = familyDoc.LoadFamily(project, new BrasanixFamilyLoadOptions(overwrite: true));
                if (family == null)
                {
                    return "Revit не загрузил семейство в «" + project.Title + "»";
                }

                BrasanixLog.Write("flex: семейство перезагружено в " + project.Title);
                return null;
            }
            catch (Exception error)
            {
                BrasanixLog.Write("flex: семейство не загрузилось в проект — " + error.Message);
                return "Не удалось загрузить в «" + project.Title + "»: " + FlexEngine.Brief(error.Message);
            }
        }
    }
}
