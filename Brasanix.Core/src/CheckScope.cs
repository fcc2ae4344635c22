namespace Brasanix.Core;

/// <summary>Где работает проверка: в проекте или в документе семейства.</summary>
public enum CheckScope
{
    /// <summary>
    /// Decides which document kind the check runs against.
    /// </summary>
    Project,
    FamilyDocument
}
