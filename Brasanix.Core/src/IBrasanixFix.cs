namespace Brasanix.Core;

/// <summary>Одна правка: получает находки и что-то меняет.</summary>
public interface IBrasanixFix
{
    /// <summary>Можно ли править эту находку.</summary>
    bool CanFix(Finding finding);

    /// <summary>
    /// The fix is handed findings through the context; CanFix decides which findings it takes.
    /// </summary>
    FixOutcome Apply(FixContext ctx);
}
