namespace Brasanix.Module.FamilyAudit.Checks;

/// <summary>
/// Какой шаблон имени узнала проверка fam.name.template: КР, АР/АИ или никакой.
/// </summary>
internal enum NamingKind { Unknown, Structural, Architectural }
