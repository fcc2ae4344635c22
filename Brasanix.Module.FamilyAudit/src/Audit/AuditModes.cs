namespace Brasanix.Module.FamilyAudit.Audit;

/// <summary>
/// Режимы настроек аудита: что считать одинаковыми типами и какие предупреждения Revit поднимать до ошибки.
/// </summary>
public enum DuplicateTypesMode { All, SizeOnly, ExceptText }

public enum WarningsAsError { ErrorAndAbove, FatalOnly, Nothing }
