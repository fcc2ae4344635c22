namespace Brasanix.Module.Library.Engine;

/// <summary>Вид источника библиотеки; Local — по умолчанию.</summary>
public enum SourceKind
{
    Local,
    Network,
    /// <summary>Семейства открытого проекта.</summary>
    Document,
    Favorites,
    Recent,
}
