using Autodesk.Revit.DB;

namespace Brasanix.Module.FamilyAudit.Checks {
    // Одно вложенное семейство, как его нашёл обход: само семейство, путь «Родитель → Ребёнок»,
    // уровень, «на месте» ли оно и сколько его экземпляров стоит в родителе.
    internal sealed class NestedFamily {
        public NestedFamily(Family family, string path, int depth, bool inPlace, int placed) {
            Family = family;
            Path = path;
            Depth = depth;
            InPlace = inPlace;
            Placed = placed;
        }

        public Family Family { get; }
        public string Path { get; }
        public int Depth { get; }
        public bool InPlace { get; }
        public int Placed { get; }
    }
}
