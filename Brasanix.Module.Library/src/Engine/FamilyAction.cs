namespace Brasanix.Module.Library.Engine;

/// <summary>Что сделать с семейством; Load — по умолчанию.</summary>
public enum FamilyAction
{
    Load,
    Delete,
    NewType,
    Rename,
    Edit,
    OpenFile,
    Select,
    Undo,
}
