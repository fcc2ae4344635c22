using Autodesk.Revit.DB;

namespace Brasanix.Module.FamilyAudit.Checks {
    // Одно вложенное семейство, как его нашёл обход: само семейство, путь «Родитель → Ребёнок»
    // и сколько его экземпляров стоит в родителе.
    internal sealed class NestedFamily {
        public NestedFamily(Family family, string path, int depth, bool inPlace, int placed) {
            Family = family;
            Path = path;
            Placed = placed;
        }

        public Family Family { get; }
        public string Path { get; }
        public int Placed { get; }
    }
}
