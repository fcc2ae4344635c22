namespace Brasanix.Core;

/// <summary>Панель для сторонней кнопки.</summary>
public enum BrasanixPanel
{
    /// <summary>
    /// The ribbon panel where a third-party button is placed.
    /// </summary>
    Library,

    Family,

    Audit,

    Checks,

    Extra
}
