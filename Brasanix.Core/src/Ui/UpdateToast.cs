/*
 * Shows a non-modal notice after an update, placed in a corner over the owner window, that closes
 * itself after Seconds. A background-priority DispatcherTimer starts on Loaded and ticks every 100
 * ms, shrinking CountdownScale from 1 toward 0; it is stopped on Closed. Hovering pauses the
 * countdown. Clicking the card closes the notice and opens BrasanixUpdate.About, while the close
 * button marks its click handled so the card ignores it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace Brasanix.Core.Ui;

/// <summary>Плашка из угла, обратный отсчёт секунд — после обновления, ненавязчивая.</summary>
public partial class UpdateToast : Window
{
    public const int Seconds = 10;

    static readonly TimeSpan Step = TimeSpan.FromMilliseconds(100);

    readonly IntPtr _owner;
    readonly DispatcherTimer _timer;
    TimeSpan _left = TimeSpan.FromSeconds(Seconds);

    private UpdateToast(IntPtr owner, string version, string news)
    {
        InitializeComponent();
        BrasanixTheme.Register(Resources);
        _owner = owner;

        HeadText.Text = "Brasanix обновлён до " + version;
        if (string.IsNullOrWhiteSpace(news)) NewsText.Visibility = Visibility.Collapsed;
        else NewsText.Text = news;

        _timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = Step };
        _timer.Tick += Tick;

        Loaded += (_, _) => _timer.Start();
        Closed += (_, _) => _timer?.Stop();
    }

    /// <summary>Показать снизу справа над Revit — таймер запущен, плашка сама уйдёт.</summary>
    public static void Show(IntPtr owner, string version, string news)
    {
        // Failures while building or placing the notice are only logged, so the caller never sees
        // them.
        try
        {
            var toast = new UpdateToast(owner, version, news);
            RevitWindow.SetCorner(toast, owner);
            toast.Show();
        }
        catch (Exception ex)
        {
            BrasanixLog.Write("update: плашка не показалась — " + ex.Message);
        }
    }

    void Tick(object? sender, System.EventArgs e)
    {
        // курсор на плашке — отсчёт стоит
        if (IsMouseOver) return;

        _left = _left - Step;

        // After 30 ticks, 7 s remain and the scale is 7000 / 10000 = 0.7. Max keeps it from going
        // negative.
        CountdownScale.ScaleX = System.Math.Max(0, _left.TotalMilliseconds / (Seconds * 1000.0));

        if (_left <= TimeSpan.Zero) Close();
    }

    void Close_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true; // иначе клик пробьётся на карточку и откроет историю
        Close();
    }

    void Card_Click(object sender, MouseButtonEventArgs e)
    {
        if (e.Handled) return;
        Close();
        BrasanixUpdate.About(_owner);
    }
}
