namespace Brasanix.Core;

/// <summary>Что сверять: активный документ или папку семейств.</summary>
public enum RunTarget
{
    /// <summary>
    /// The active document, or a folder of family files.
    /// </summary>
    ActiveDocument,
    FamilyFolder
}
