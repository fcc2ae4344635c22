/*
 * Builds a horizontal strip of minimize, maximize/restore and close buttons for a window drawn
 * without a system title bar. The buttons are created and styled by resource key in the
 * constructor. On `Loaded` the strip finds its host window, subscribes to `StateChanged`, hides
 * buttons the window's `ResizeMode` does not allow and syncs the maximize icon. On `Unloaded` it
 * unsubscribes. Clicks go through `Do`, which resolves the window at click time and calls the
 * `SystemCommands` methods.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Shapes;

namespace Brasanix.Core.Ui;

/// <summary>
/// Кнопки заголовка окна: свернуть — развернуть — закрыть.
/// </summary>
public class BrasanixCaption : StackPanel
{
    private Window _window;
    private readonly Button _min = new(), _max = new(), _close = new();
    /// <summary>
    /// Kept as a field so the state handler can swap its geometry; `Make` first gives `_max` its
    /// own `Path`, and the constructor then replaces that content with this one.
    /// </summary>
    private readonly Path _maxIcon = new();

    public BrasanixCaption()
    {
        Orientation        = Orientation.Horizontal;
        VerticalAlignment  = VerticalAlignment.Center;

        Children.Add(Make(_min,   "minus",   "Свернуть",    "CapBtn"));
        Children.Add(Make(_max,   "win-max", "Развернуть",  "CapBtn"));
        // A null icon makes `Make` leave the close button's content untouched.
        Children.Add(Make(_close, null,      "Закрыть",     "CapClose"));
        _maxIcon.SetResourceReference(FrameworkElement.StyleProperty, "Ico");
        _maxIcon.Width  = 11;
        _maxIcon.Height = 11;
        _maxIcon.Data   = BrasanixIcons.Of("win-max");
        _max.Content    = _maxIcon;

        _min.Click   += (_, _) => Do(w => SystemCommands.MinimizeWindow(w));
        _max.Click   += (_, _) => Do(w => Toggle(w));
        _close.Click += (_, _) => Do(w => SystemCommands.CloseWindow(w));

        Loaded   += OnLoaded;
        // Detaching stops the window from calling back into a removed strip; clearing `_window`
        // makes `Do` fall back to `GetWindow`.
        Unloaded += (_, _) =>
        {
            if (_window is not null) _window.StateChanged -= OnStateChanged;
            _window = null;
        };
    }

    private Button Make(Button button, string icon, string title, string style)
    {
        button.SetResourceReference(FrameworkElement.StyleProperty, style);
        if (icon != null)
        {
            var p = new Path { Width = 11, Height = 11 };
            p.SetResourceReference(FrameworkElement.StyleProperty, "Ico");
            p.Data   = BrasanixIcons.Of(icon);
            button.Content = p;
        }
        button.ToolTip = title;
        AutomationProperties.SetName(button, title);
        return button;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        _window = Window.GetWindow(this);
        if (_window is null) return;
        _window.StateChanged += OnStateChanged;

        // Тонкие окна диалогов не разворачиваются: кнопка не нужна.
        bool maximizable = _window.ResizeMode is ResizeMode.CanResize or ResizeMode.CanResizeWithGrip;
        _max.Visibility = maximizable ? Visibility.Visible : Visibility.Collapsed;
        // NoResize hides both buttons; CanMinimize keeps only minimize; CanResize or
        // CanResizeWithGrip shows both.
        _min.Visibility = _window.ResizeMode == ResizeMode.NoResize
            ? Visibility.Collapsed : Visibility.Visible;

        // Syncs the icon and tooltip with the initial state, for example a window opened already
        // maximized.
        OnStateChanged(null, EventArgs.Empty);
    }

    private void OnStateChanged(object sender, EventArgs e)
    {
        bool maximized = _window is { WindowState: WindowState.Maximized };
        _maxIcon.Data  = BrasanixIcons.Of(maximized ? "win-restore" : "win-max");
        _max.ToolTip   = maximized ? "Свернуть в окно" : "Развернуть";
        AutomationProperties.SetName(_max, maximized ? "Свернуть в окно" : "Развернуть");
    }

    private static void Toggle(Window w)
    {
        if (w.WindowState == WindowState.Maximized) SystemCommands.RestoreWindow(w);
        else SystemCommands.MaximizeWindow(w);
    }

    private void Do(Action<Window> what)
    {
        // The fallback covers a click before `Loaded` has run or after `Unloaded`; with no window
        // found the click does nothing.
        var w = _window ?? Window.GetWindow(this);
        if (w is not null) what(w);
    }
}
