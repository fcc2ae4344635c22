/*
 * Shows a non-modal window for an UpdateInfo: either a newer version with links to notes and
 * download, or a plain message. Show ignores a null info and logs instead of throwing when the
 * window fails. Lay sets the layout once from IsNewer and HasMessage. Both link buttons open their
 * address through BrasanixUpdate.Open and then close the window, and the checkbox writes straight
 * into BrasanixUpdate.Enabled.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Brasanix.Core.Ui;

/// <summary>Окошко обновления: версия, кнопка «Скачать» и сообщение.</summary>
public partial class UpdateWindow : Window
{
    readonly UpdateInfo _info;

    private UpdateWindow(UpdateInfo info)
    {
        InitializeComponent();
        BrasanixTheme.Register(Resources);
        _info = info;

        CheckUpdates.IsChecked = BrasanixUpdate.Enabled;
        Lay();
    }

    public static void Show(IntPtr owner, UpdateInfo info)
    {
        if (info is null) return;

        try
        {
            var win = new UpdateWindow(info);
            RevitWindow.SetOwner(win, owner);
            win.Show();
            BrasanixLog.Write("update: показана плашка — " + info.Latest + (info.HasMessage ? ", есть сообщение" : ""));
        }
        catch (System.Exception ex)
        {
            BrasanixLog.Write("update: плашка не показалась — " + ex.Message);
        }
    }

    void Lay()
    {
        if (_info.IsNewer)
        {
            HeadText.Text = "Вышла версия " + _info.Latest;
            SubText.Text = $"Установлена {BrasanixUpdate.Current}. "
                + "Плагин ничего не качает и не ставит сам — кнопки просто откроют сайт.";
        }
        else
        {
            HeadKind.Text = "Сообщение";
            VersionCard.Visibility = Visibility.Collapsed;

            // версии нет — кнопки обновления бессмысленны, остаётся «Понятно»
            NotesButton.Visibility = Visibility.Collapsed;
            DownloadButton.Visibility = Visibility.Collapsed;
        }

        if (_info.HasMessage)
        {
            MessageCard.Visibility = Visibility.Visible;
            MessageText.Text = _info.Message;
        }

        // Enabled state is set even on hidden buttons. A blank Notes or Url disables its button
        // rather than opening an empty address.
        NotesButton.IsEnabled = !string.IsNullOrWhiteSpace(_info.Notes);
        DownloadButton.IsEnabled = !string.IsNullOrWhiteSpace(_info.Url);
    }

    void Notes_Click(object sender, RoutedEventArgs e)
    {
        BrasanixUpdate.Open(_info.Notes);
        Close();
    }

    void Download_Click(object sender, RoutedEventArgs e)
    {
        BrasanixUpdate.Open(_info.Url);
        Close();
    }

    void Later_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// IsChecked is nullable, so only an explicit true turns checks on.
    /// </summary>
    void Updates_Click(object sender, RoutedEventArgs e)
        => BrasanixUpdate.Enabled = CheckUpdates.IsChecked == true;
}
