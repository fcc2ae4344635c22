using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Shapes;

namespace Brasanix.Core.Ui;

/// <summary>Переключатель темы: Авто → Светлая → Тёмная. Живёт в окнах плагина.</summary>
public class ThemeSwitch : Button
{
    readonly Path _icon = new();

    public ThemeSwitch()
    {
        SetResourceReference(StyleProperty, "IconBtn");
        _icon.SetResourceReference(StyleProperty, "Ico");
        _icon.Width = 14;
        _icon.Height = 14;
        Content = _icon;

        // Subscribing only while loaded keeps the static Changed event from holding a closed
        // window alive; Show runs again on load to catch a theme change made while the button was
        // unloaded.
        Loaded += (_, _) => { BrasanixTheme.Changed += OnThemeChanged; Show(); };
        Unloaded += (_, _) => BrasanixTheme.Changed -= OnThemeChanged;
        Click += (_, _) => BrasanixTheme.Next();
        // The first paint happens here, so the icon and tooltip are set even before the button is
        // loaded.
        Show();
    }

    // тема могла смениться из ДРУГОГО окна — красим заново, даже если это поток Revit
    void OnThemeChanged(object? sender, System.EventArgs e)
    {
        // The theme can be changed from another thread, so painting must be sent through this
        // button's dispatcher.
        if (Dispatcher.CheckAccess()) Show();
        else Dispatcher.BeginInvoke(Show);
    }

    void Show()
    {
        bool dark = BrasanixTheme.Dark;

        // иконка показывает, во что кнопка переключит, а не где находимся
        _icon.Data = BrasanixIcons.Of(dark ? "sun" : "moon");

        string goal = dark ? "Светлая тема" : "Тёмная тема";
        // The tooltip holds the target theme on the first line and the current mode in lower case
        // on the second.
        ToolTip = $"{goal}\nСейчас: {BrasanixTheme.ModeName(BrasanixTheme.Mode).ToLowerInvariant()}";
        AutomationProperties.SetName(this, goal);
    }
}
