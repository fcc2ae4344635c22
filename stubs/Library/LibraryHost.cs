// Стенд-ин API хоста (Autodesk.Revit.*): не настоящий Revit, только то, что вызывает код.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        /// <summary>Загрузка семейства из файла. Стенд-ин .rfa не читает: семейство берётся из
        /// открытого в приложении документа семейства с этим путём, иначе файл открывается
        /// пустым документом семейства с его именем.</summary>
        public bool LoadFamily(string filename, IFamilyLoadOptions familyLoadOptions, out Family family)
        {
            family = FamilyFile(filename).LoadFamily(this, familyLoadOptions);
            return family != null;
        }

        /// <summary>Загрузка одного типоразмера семейства из файла.</summary>
        public bool LoadFamilySymbol(string filename, string name, IFamilyLoadOptions familyLoadOptions, out FamilySymbol symbol)
        {
            symbol = null;
            var source = FamilyFile(filename);
            if (!source.FamilyManager.Types.Cast<FamilyType>().Any(t => t.Name == name)) return false;

            string familyName = source.OwnerFamily?.Name ?? source.Title;
            var family = Elements.OfType<Family>().FirstOrDefault(f => f.Name == familyName);
            var existing = family == null ? null
                : Elements.OfType<FamilySymbol>().FirstOrDefault(s => s.Family == family && s.Name == name);
            if (existing != null)
            {
                bool inUse = Elements.OfType<FamilyInstance>().Any(i => i.Symbol?.Family == family);
                if (familyLoadOptions != null && !familyLoadOptions.OnFamilyFound(inUse, out _)) return false;
                symbol = existing;
                return true;
            }

            family ??= Add(new Family { Name = familyName, FamilyCategory = source.OwnerFamily?.FamilyCategory, Category = source.OwnerFamily?.FamilyCategory });
            symbol = Add(new FamilySymbol { Name = name, Family = family, Category = family.FamilyCategory });
            return true;
        }

        private Document FamilyFile(string filename)
        {
            var open = Application?.Documents.Cast<Document>()
                .FirstOrDefault(d => d.IsFamilyDocument && string.Equals(d.PathName, filename, StringComparison.OrdinalIgnoreCase));
            if (open != null) return open;
            if (!File.Exists(filename)) throw new FileNotFoundException("Нет файла семейства", filename);
            var doc = NewFamily(Path.GetFileNameWithoutExtension(filename));
            doc.PathName = filename;
            return doc;
        }
    }

    /// <summary>Экземпляры одного типоразмера семейства.</summary>
    public partial class FamilyInstanceFilter : ElementFilter
    {
        private readonly ElementId _symbolId;

        /// <summary>
        /// The document argument is ignored and the id is not checked. Revit's constructor rejects
        /// an id that is not a family symbol.
        /// </summary>
        public FamilyInstanceFilter(Document document, ElementId familySymbolId) { _symbolId = familySymbolId; }

        public override bool PassesFilter(Element element) => element is FamilyInstance instance && instance.Symbol?.Id == _symbolId;
    }
}

namespace Autodesk.Revit.DB.Electrical { public partial class ElectricalSystem : Element { } }
namespace Autodesk.Revit.DB.Mechanical { public partial class MechanicalSystem : Element { } }
namespace Autodesk.Revit.DB.Plumbing { public partial class PipingSystem : Element { } }
namespace Autodesk.Revit.DB.Structure { public enum StructuralType { } }

namespace Autodesk.Revit.UI
{
    public enum PostableCommand { Undo }

    public partial class RevitCommandId
    {
        private RevitCommandId(string name) { Name = name; }

        public string Name { get; }

        public static RevitCommandId LookupPostableCommandId(PostableCommand command) => new RevitCommandId("ID_" + command.ToString().ToUpperInvariant());
    }

    public partial class UIApplication
    {
        /// <summary>Стенд-ин: хост выполнил бы команду после обработчика; здесь её некому выполнить.</summary>
        public void PostCommand(RevitCommandId commandId) { }
    }

    public partial class UIDocument
    {
        /// <summary>Стенд-ин: пользователь ставит один экземпляр и выходит по Esc — как в Revit, исключением.</summary>
        public void PromptForFamilyInstancePlacement(Autodesk.Revit.DB.FamilySymbol familySymbol)
        {
            if (familySymbol == null || !familySymbol.IsActive) throw new ArgumentException("Типоразмер не активен");
            Document.Add(new Autodesk.Revit.DB.FamilyInstance { Symbol = familySymbol, Category = familySymbol.Category, Name = familySymbol.Name });
            throw new Autodesk.Revit.Exceptions.OperationCanceledException("Размещение прервано пользователем");
        }
    }
}

namespace Autodesk.Revit.Exceptions
{
    /// <summary>Пользователь прервал операцию (Esc).</summary>
    public partial class OperationCanceledException : Exception
    {
        public OperationCanceledException(string message) : base(message) { }
    }
}
