using Autodesk.Revit.DB;
using Brasanix.Core;

namespace Brasanix.Module.Library.Engine;

/// <summary>Есть ли семейство файла в проекте.</summary>
public enum ProjectState
{
    Absent,
    Loaded,
    /// <summary>Семейство с таким именем загружено, но расходится с файлом.</summary>
    Outdated,
}

/// <summary>
/// Снимок семейств открытого документа: имена, категории, типоразмеры и, пока открыт
/// вид «В проекте», сколько экземпляров стоит в модели.
/// </summary>
public sealed class ProjectFamilies
{
    private List<DocumentFamily> _loaded = new();
    private Dictionary<string, DocumentFamily> _byName = new(StringComparer.OrdinalIgnoreCase);

    public bool HasDocument { get; private set; }
    public string DocumentTitle { get; private set; } = string.Empty;
    /// <summary>Версия запущенного Revit, например "2025"; null — неизвестна.</summary>
    public string RevitVersion { get; private set; }
    public IEnumerable<DocumentFamily> Loaded => _loaded;

    /// <summary>Перечитать документ. Размещённые экземпляры считаются, только когда
    /// показан вид документа: обход всех экземпляров большой модели не бесплатен.</summary>
    public void Refresh(Document document, string versionNumber, bool documentViewShown)
    {
        RevitVersion = versionNumber;
        HasDocument = document != null;
        DocumentTitle = document != null ? RevitHelpers.SafeTitle(document) ?? string.Empty : string.Empty;

        var loaded = new List<DocumentFamily>();
        if (document != null)
        {
            var byId = new Dictionary<long, DocumentFamily>();
            foreach (var family in new FilteredElementCollector(document).OfClass(typeof(Family)).Cast<Family>())
            {
                var item = new DocumentFamily
                {
                    Id = RevitHelpers.IdValue(family.Id),
                    Name = RevitHelpers.SafeName(family) ?? string.Empty,
                    Category = family.FamilyCategory?.Name ?? string.Empty,
                    // Системные и созданные на месте правке не поддаются — файла за ними нет.
                    Editable = family.IsEditable && !family.IsInPlace,
                    Types = family.GetFamilySymbolIds()
                        .Select(id => document.GetElement(id))
                        .Where(e => e != null)
                        .Select(RevitHelpers.SafeName)
                        .Where(n => n != null)
                        .OrderBy(n => n, StringComparer.CurrentCulture)
                        .ToList(),
                };
                loaded.Add(item);
                byId[item.Id] = item;
            }

            if (documentViewShown)
            {
                foreach (var instance in new FilteredElementCollector(document).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>())
                {
                    var symbol = instance.Symbol;
                    if (symbol?.Family == null || !byId.TryGetValue(RevitHelpers.IdValue(symbol.Family.Id), out var owner)) continue;
                    owner.Placed++;
                    var typeName = RevitHelpers.SafeName(symbol) ?? string.Empty;
                    owner.PlacedByType[typeName] = owner.PlacedByType.TryGetValue(typeName, out var count) ? count + 1 : 1;
                }
            }
        }

        _loaded = loaded;
        _byName = new Dictionary<string, DocumentFamily>(StringComparer.OrdinalIgnoreCase);
        foreach (var family in loaded) _byName[family.Name] = family;
    }

    /// <summary>Состояние файла по отношению к проекту: сравнение по имени семейства,
    /// а когда типоразмеры файла известны — и по их набору.</summary>
    public ProjectState StateOf(FamilyEntry entry, out string note)
    {
        note = string.Empty;
        if (entry == null || !_byName.TryGetValue(entry.Name, out var loaded)) return ProjectState.Absent;
        if (entry.Types.Count == 0) return ProjectState.Loaded;

        var notInProject = entry.Types.Except(loaded.Types, StringComparer.OrdinalIgnoreCase).ToList();
        var notInFile = loaded.Types.Except(entry.Types, StringComparer.OrdinalIgnoreCase).ToList();
        if (notInProject.Count == 0 && notInFile.Count == 0) return ProjectState.Loaded;

        var parts = new List<string>();
        if (notInProject.Count > 0) parts.Add("нет в проекте: " + Names(notInProject));
        if (notInFile.Count > 0) parts.Add("нет в файле: " + Names(notInFile));
        note = "В проекте «" + loaded.Name + "» с другим набором типоразмеров — " + string.Join("; ", parts);
        return ProjectState.Outdated;
    }

    private static string Names(List<string> names)
        => string.Join(", ", names.Take(5)) + (names.Count > 5 ? " и ещё " + (names.Count - 5) : string.Empty);
}
