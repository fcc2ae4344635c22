/*
 * Fills and shows a modal window with the installed version, the update state, an optional message
 * and release notes. `Show` builds the window, gives it the Revit owner handle and blocks in
 * `ShowDialog`. The constructor calls `Lay` once, so the texts reflect `BrasanixUpgrade.Status`,
 * `BrasanixUpgrade.Pending` and the passed `UpdateInfo` at opening time and are not refreshed
 * while the window is open. `Lay` picks the headline and subtext by status, then reveals the
 * message and news cards only when their conditions hold.
 */
using System;
using System.Windows;

namespace Brasanix.Core.Ui;

/// <summary>
/// Окно «О плагине»: установленная версия, состояние обновления,
/// сообщение и «что нового».
/// </summary>
public partial class AboutWindow
{
    private readonly UpdateInfo _info;

    private AboutWindow(UpdateInfo info)
    {
        InitializeComponent();
        BrasanixTheme.Register(Resources);
        _info = info;
        // Must run after `InitializeComponent`, because it writes to the named elements, and after
        // `_info` is assigned, because it reads it.
        Lay();
    }

    /// <summary>
    /// Показать окно модально поверх окна Revit.
    /// </summary>
    public static void Show(IntPtr owner, UpdateInfo info)
    {
        // Any failure while building or showing the window is only logged, so the caller continues
        // as if the window had been closed.
        try
        {
            var w = new AboutWindow(info);
            RevitWindow.SetOwner(w, owner);
            w.ShowDialog();
        }
        catch (Exception ex)
        {
            BrasanixLog.Write("about: окно не показалось — " + ex.Message);
        }
    }

    private void Lay()
    {
        string pending = BrasanixUpgrade.Pending;
        var status = BrasanixUpgrade.Status;
        switch (status)
        {
            case BrasanixUpgrade.State.Ready:
                // Within the ready state, the rollback flag switches the wording from announcing
                // `pending` as a new version to announcing a return to `pending` away from the
                // current one.
                if (BrasanixUpgrade.IsRollback)
                {
                    HeadText.Text = "Вернётся версия " + pending;
                    SubText.Text  = $"В {BrasanixUpdate.Current} нашлась ошибка, и мы её отозвали. "
                                  + $"После перезапуска Revit заработает {pending} — ничего нажимать не нужно.";
                }
                else
                {
                    HeadText.Text = "Версия " + pending + " готова";
                    SubText.Text  = "Она уже скачана и заработает после перезапуска Revit. "
                                  + "Ничего нажимать не нужно — и закрывать Revit прямо сейчас тоже.";
                }
                break;
            case BrasanixUpgrade.State.Busy:
                HeadText.Text = "Идёт загрузка";
                SubText.Text  = $"Установлена {BrasanixUpdate.Current}. Новая версия качается в фоне; "
                              + "когда закончится, она заработает при следующем запуске Revit.";
                break;
            case BrasanixUpgrade.State.Failed:
                HeadText.Text = "Обновиться не вышло";
                SubText.Text  = $"Установлена {BrasanixUpdate.Current}. Плагин работает, "
                              + "а новую версию скачать не удалось — попробуем при следующем запуске Revit. "
                              + "Причина записана в журнал.";
                break;
            // Covers every other status; a null `_info` fails the `{ IsNewer: true }` pattern, so
            // it falls through to "this is the latest version".
            default:
                HeadText.Text = "Brasanix " + BrasanixUpdate.Current;
                SubText.Text = _info is { IsNewer: true }
                    ? "Вышла версия " + _info.Latest + " — она скачается сама и включится при следующем запуске Revit."
                    : "Это последняя версия.";
                break;
        }

        // The property pattern is also false for a null `_info`, so the message card then stays
        // hidden.
        if (_info is { HasMessage: true })
        {
            MessageCard.Visibility = Visibility.Visible;
            MessageText.Text       = _info.Message;
        }

        // «Что нового» показываем, только если оно относится к скачанной,
        // скачиваемой, более новой или текущей версии.
        if (!string.IsNullOrWhiteSpace(_info?.News)
            && (status == BrasanixUpgrade.State.Ready
                || status == BrasanixUpgrade.State.Busy
                || _info.IsNewer
                || IsCurrent(_info.Latest)))
        {
            // Reaching here implies `_info` is non-null: `IsNullOrWhiteSpace(_info?.News)` is true
            // for null, which short-circuits before `_info.IsNewer` and `_info.Latest` are read.
            NewsCard.Visibility = Visibility.Visible;
            NewsText.Text       = _info.News;
        }

        NoteText.Text = "Новые версии Brasanix приезжают сами, пока вы работаете, и включаются при следующем запуске Revit. Ходить на сайт и что-то ставить не нужно.";
    }

    /// <summary>
    /// Совпадает ли версия (до третьего числа) с установленной.
    /// </summary>
    private static bool IsCurrent(string version)
    {
        return Version.TryParse(version ?? string.Empty, out var v)
            && new Version(v.Major, v.Minor, Math.Max(v.Build, 0)) == BrasanixUpdate.Current;
    }

    /// <summary>
    /// Closing returns control from the `ShowDialog` call in `Show`.
    /// </summary>
    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
