namespace Brasanix.Module.FamilyAudit.Audit;

/// <summary>
/// These are only declared here; the values are not used in the files shown.
/// </summary>
public enum DuplicateTypesMode { All, SizeOnly, ExceptText }

public enum WarningsAsError { ErrorAndAbove, FatalOnly, Nothing }
