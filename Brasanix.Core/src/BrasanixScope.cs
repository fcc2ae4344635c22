namespace Brasanix.Core;

/// <summary>Где инструмент применим; Any — нет разницы, работает в проекте и в
/// семействе.</summary>
public enum BrasanixScope
{
    /// <summary>
    /// Any works in both projects and families.
    /// </summary>
    Any,
    Project,
    Family
}
