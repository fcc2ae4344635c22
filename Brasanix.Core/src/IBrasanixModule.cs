using Autodesk.Revit.UI;

namespace Brasanix.Core;

/// <summary>
/// Внешний модуль: запускается и останавливается вместе с приложением Revit.
/// </summary>
public interface IBrasanixModule
{
    /// <summary>Стабильный id модуля.</summary>
    string Id { get; }

    /// <summary>
    /// Регистрация ленты, подписка на события.
    /// </summary>
    void OnStartup(UIControlledApplication application);

    /// <summary>
    /// Called when the application shuts down; the place to undo whatever OnStartup registered.
    /// </summary>
    void OnShutdown(UIControlledApplication application);
}
