namespace Brasanix.Module.FamilyAudit.Ui;

/// <summary>
/// These values are not read by any of the code shown.
/// </summary>
public enum FieldKind { Number, Text, Check, Select, Chips }
