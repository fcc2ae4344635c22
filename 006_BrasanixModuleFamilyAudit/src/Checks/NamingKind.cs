namespace Brasanix.Module.FamilyAudit.Checks;

/// <summary>
/// These values are not used anywhere in the code shown.
/// </summary>
internal enum NamingKind { Unknown, Structural, Architectural }
