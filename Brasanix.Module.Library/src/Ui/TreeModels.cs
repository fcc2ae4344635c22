namespace Brasanix.Module.Library.Ui;

using System.Collections.ObjectModel;
using System.Windows;
using Brasanix.Module.Library.Engine;

/// <summary>
/// Base for the nodes of the tree-first Library pane: depth, indent and
/// the keyboard cursor mark.
/// </summary>
public abstract class LibraryNode : Row
{
    private bool _atCursor;

    /// <summary>Depth below the root, drives left indent.</summary>
    public int Level { get; set; }

    /// <summary>
    /// Indent of the node content: 12px at the root, plus 18px for every
    /// level below it.
    /// </summary>
    public virtual Thickness Pad => new(12 + Level * 18, 0, 8, 0);

    /// <summary>Whether this node carries the keyboard cursor.</summary>
    public bool AtCursor
    {
        get => _atCursor;
        // Raised on every set, so clearing the old cursor node and marking the new one both
        // refresh.
        set { _atCursor = value; Changed(nameof(AtCursor)); }
    }
}

/// <summary>
/// A folder node with its open state, favorite mark and the count of its
/// checked families.
/// </summary>
public sealed class FolderNode : LibraryNode
{
    private bool _open;

    public string Path { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;

    /// <summary>Title shown in the label cell.</summary>
    public string Title { get; set; } = string.Empty;

    public int Count { get; set; }
    public bool IsRoot { get; set; }

    /// <summary>Whether the folder is expanded.</summary>
    public bool Open
    {
        get => _open;
        // Chevron depends on Open, so both are raised together.
        set { _open = value; Changed(nameof(Open)); Changed(nameof(Chevron)); }
    }

    /// <summary>Expander icon: pointing down when open, right when closed.</summary>
    public string Chevron => Open ? "chevron-down" : "chevron-right";

    private bool _favorite;
    /// <summary>Whether the folder is in favorites.</summary>
    public bool Favorite { get => _favorite; set { _favorite = value; Changed(nameof(Favorite)); Changed(nameof(FavoriteTitle)); } }
    public string FavoriteTitle => Favorite ? "Убрать папку из избранного" : "Папку в избранное";

    /// <summary>How many of this folder's families are checked.</summary>
    public int SelectedCount { get => _selected; set { _selected = value; Changed(nameof(SelectedCount)); Changed(nameof(HasSelection)); } }
    /// <summary>Whether the count badge is shown: only once a family is checked.</summary>
    public bool HasSelection => SelectedCount > 0;
    private int _selected;
}

/// <summary>
/// Holds one folder's family cards, shown either as a tile grid or as a
/// list.
/// </summary>
public sealed class FamiliesNode : LibraryNode
{
    /// <summary>True = tile grid; false = list.</summary>
    public bool Tiles { get; set; }

    public bool List => !Tiles;

    public override Thickness Pad
    {
        get
        {
            // Tiles start at the same left edge as the folder rows; the list has no padding.
            return Tiles ? new Thickness(12 + Level * 18, 8, 12, 8) : new Thickness(0, 0, 0, 0);
        }
    }

    public ObservableCollection<FamilyCard> Cards { get; } = new();
}

/// <summary>One type of a family card, with its placed count and a check mark.</summary>
public sealed class TypeChip : Row
{
    /// <summary>
    /// A new type chip starts checked.
    /// </summary>
    private bool _on = true;

    public TypeChip(string name, FamilyCard owner)
    {
        Name = name;
        Owner = owner;
    }

    public string Name { get; }
    public FamilyCard Owner { get; }

    /// <summary>How many instances of this type are placed.</summary>
    public int Placed
    {
        get
        {
            var byType = Owner?.Entry?.PlacedByType;
            // A type missing from the placed map, or a card with no entry, counts as 0.
            return byType != null && byType.TryGetValue(Name, out var n) ? n : 0;
        }
    }

    /// <summary>Whether the type is checked.</summary>
    public bool On
    {
        get => _on;
        set { _on = value; Changed(nameof(On)); }
    }
}

/// <summary>Chip that stands for all types of a family card.</summary>
public sealed class AllTypesChip
{
    public AllTypesChip(FamilyCard owner)
    {
        Owner = owner;
    }

    public FamilyCard Owner { get; }
}

/// <summary>
/// A plain text message row inside the tree.
/// </summary>
public sealed class HintNode : LibraryNode
{
    public string Text { get; set; } = string.Empty;

    /// <summary>
    /// Same left indent as the other nodes, with extra space above and below the text.
    /// </summary>
    public override Thickness Pad => new(12 + Level * 18, 4, 12, 8);
}
