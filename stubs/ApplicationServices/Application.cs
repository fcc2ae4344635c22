// Стенд-ин API хоста (Autodesk.Revit.*): не настоящий Revit, только то, что вызывает код.
using System.IO;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        public string VersionNumber { get; set; } = "2025";
        public DocumentSet Documents { get; } = new DocumentSet();

        /// <summary>Стенд-ин: .rfa не читается — открытие даёт пустой документ семейства с именем файла.</summary>
        public Document OpenDocumentFile(string path)
        {
            if (!File.Exists(path)) throw new FileNotFoundException("Нет файла", path);
            var doc = Document.NewFamily(Path.GetFileNameWithoutExtension(path));
            doc.PathName = path;
            Open(doc);
            return doc;
        }

        /// <summary>Стенд-ин: документ становится открытым в приложении.</summary>
        public Document Open(Document doc)
        {
            doc.Application = this;
            Documents.Insert(doc);
            return doc;
        }
    }
}
