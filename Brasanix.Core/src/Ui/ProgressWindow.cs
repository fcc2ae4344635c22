using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Autodesk.Revit.UI;

namespace Brasanix.Core.Ui;

/// <summary>
/// Окно хода прогона с кнопкой «Отмена». Прогон держит поток Revit, поэтому окно живёт в своём
/// потоке со своим диспетчером. Владельцем окно Revit не назначается: тогда оно ждало бы занятый
/// поток Revit и не отвечало бы.
/// </summary>
public sealed class ProgressWindow : IRunProgress
{
    readonly string _caption;
    Window _window;
    TextBlock _stage;
    ProgressBar _bar;
    Button _cancel;
    volatile bool _canceled;
    volatile bool _done;

    public ProgressWindow(string caption) => _caption = caption;

    public bool IsCanceled => _canceled;

    /// <summary>Показать окно; вернётся, когда оно показано (или не вышло — прогон идёт и без него).</summary>
    public ProgressWindow Start(UIApplication uiApp)
    {
        var shown = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            try
            {
                // Done мог прийти раньше, чем окно успело построиться.
                if (!_done) { Build(); _window.Show(); }
            }
            catch (Exception e)
            {
                _window = null;
                BrasanixLog.Write("progress: окно не показалось — " + e.Message);
            }
            finally { shown.Set(); }
            if (_window != null) Dispatcher.Run();
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.IsBackground = true;
        thread.Start();
        shown.Wait(TimeSpan.FromSeconds(5));
        return this;
    }

    public void Report(string stage, int done, int total) => Post(() =>
    {
        _stage.Text = stage;
        // Без общего числа шагов — бегущая полоса.
        _bar.IsIndeterminate = total <= 0;
        if (total > 0) { _bar.Maximum = total; _bar.Value = done; }
    });

    /// <summary>Прогон кончился — окно закрывается.</summary>
    public void Done()
    {
        _done = true;
        Post(() => _window.Close());
    }

    void Post(Action action)
    {
        var window = _window;
        if (window == null) return;
        try { window.Dispatcher.BeginInvoke(action); }
        catch (Exception e) { BrasanixLog.Write("progress: " + e.Message); }
    }

    void Build()
    {
        _stage = new TextBlock { Text = "Подготовка…", TextTrimming = TextTrimming.CharacterEllipsis };
        _bar = new ProgressBar { Height = 6, Margin = new Thickness(0, 10, 0, 0), IsIndeterminate = true };
        _cancel = new Button { Content = "Отмена", MinWidth = 90, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0) };
        _stage.SetResourceReference(TextBlock.ForegroundProperty, "Text1");
        _bar.SetResourceReference(Control.ForegroundProperty, "Accent");

        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(_stage);
        panel.Children.Add(_bar);
        panel.Children.Add(_cancel);

        _window = new Window
        {
            Title = "Brasanix · " + _caption,
            Content = panel,
            Width = 400,
            SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            Topmost = true,
            ShowInTaskbar = false,
        };
        // Окно в чужом потоке: кисти кладутся один раз, без подписки на смену темы.
        BrasanixTheme.Apply(_window.Resources, BrasanixTheme.Dark);
        _window.SetResourceReference(Window.BackgroundProperty, "Surface");

        _cancel.Click += (_, _) => Cancel();
        // Крестик — та же отмена: окно закроет сам прогон, когда остановится.
        _window.Closing += (_, e) => { if (!_done) { e.Cancel = true; Cancel(); } };
        _window.Closed += (_, _) => Dispatcher.CurrentDispatcher.InvokeShutdown();
    }

    void Cancel()
    {
        _canceled = true;
        _cancel.IsEnabled = false;
        _cancel.Content = "Отменяю…";
    }
}
