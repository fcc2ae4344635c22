using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Shell;

namespace Brasanix.Core.Ui;

/// <summary>
/// Собственная рамка окна: <see cref="WindowChrome"/> без системного заголовка,
/// закругление углов через DWM и рамка, подстроенная под развёрнутое состояние.
/// </summary>
public static class BrasanixChrome
{
    public static readonly DependencyProperty OnProperty =
        DependencyProperty.RegisterAttached("On", typeof(bool), typeof(BrasanixChrome),
            new PropertyMetadata(false, OnChanged));

    /// <summary>Высота шапки в DIU.</summary>
    public static readonly DependencyProperty CaptionProperty =
        DependencyProperty.RegisterAttached("Caption", typeof(double), typeof(BrasanixChrome),
            new PropertyMetadata(40.0));

    public static void SetOn(DependencyObject d, bool value) => d?.SetValue(OnProperty, value);
    public static bool GetOn(DependencyObject d) => d is not null && (bool)d.GetValue(OnProperty);
    public static void SetCaption(DependencyObject d, double value) => d?.SetValue(CaptionProperty, value);
    public static double GetCaption(DependencyObject d) => d is not null ? (double)d.GetValue(CaptionProperty) : 40.0;

    private static void OnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Only switching to true on a Window takes effect; clearing the property does not restore
        // the system frame.
        if (d is not Window window || e.NewValue is not true) return;

        // WindowStyle None removes the system caption; WindowChrome then makes the top
        // Caption-height strip draggable and keeps a 6 DIU resize edge.
        window.WindowStyle = WindowStyle.None;
        WindowChrome.SetWindowChrome(window, new WindowChrome
        {
            CaptionHeight = GetCaption(window),
            ResizeBorderThickness = new Thickness(6),
            GlassFrameThickness = new Thickness(0),
            // Углы закругляет DWM (см. Round); своё закругление дало бы второй слой углов.
            CornerRadius = new CornerRadius(0),
            UseAeroCaptionButtons = false,
        });

        // Рамка: 1px Border2 в обычном состоянии, в развёрнутом — Bg
        // по толщине невидимого кадра (см. Fit).
        window.SetResourceReference(Control.BorderBrushProperty, "Border2");
        // Handlers are added every time On becomes true, so toggling it off and on stacks
        // duplicate handlers.
        window.StateChanged += (_, _) => Fit(window);
        // The HWND only exists after SourceInitialized; Round on an earlier window would get a
        // zero handle and do nothing.
        window.SourceInitialized += (_, _) => Round(window);
        // Applies the border for the window's current state immediately.
        Fit(window);
    }

    /// <summary>
    /// Просит DWM (Windows 11) закруглить углы окна.
    /// </summary>
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);

    /// <summary>DWMWA_WINDOW_CORNER_PREFERENCE</summary>
    private const int CornerPreference = 33;
    /// <summary>DWMWCP_ROUND</summary>
    private const int Rounded = 2;

    private static void Round(Window window)
    {
        try
        {
            var handle = new System.Windows.Interop.WindowInteropHelper(window).Handle;
            // No handle yet means there is nothing to round; returns quietly.
            if (handle == IntPtr.Zero) return;
            int mode = Rounded;
            // The HRESULT is ignored; on systems without this attribute corners simply stay
            // square.
            DwmSetWindowAttribute(handle, CornerPreference, ref mode, sizeof(int));
        }
        catch { /* DWM недоступен — углы остаются прямыми. */ }
    }

    private static void Fit(Window window)
    {
        if (window.WindowState != WindowState.Maximized)
        {
            window.SetResourceReference(Control.BorderBrushProperty, "Border2");
            window.BorderThickness = new Thickness(1);
            return;
        }

        // Развёрнутое окно выходит за край экрана на толщину рамки ресайза
        // и невидимого кадра — компенсируем её рамкой цвета фона.
        double edge = SystemParameters.WindowResizeBorderThickness.Left
                    + SystemParameters.WindowNonClientFrameThickness.Left;
        // Bg blends the compensating border into the background so the overflow strip looks like
        // content padding rather than a frame.
        window.SetResourceReference(Control.BorderBrushProperty, "Bg");
        window.BorderThickness = new Thickness(edge);
    }
}
