using System;
using System.Diagnostics;
using System.IO;
using Brasanix.Core.Ui;

namespace Brasanix.Core
{
    /// <summary>
    /// Версия плагина, настройка «Проверять обновления» и окно «О плагине».
    /// Адреса обновлений здесь нет: сам плагин ничего не спрашивает и не качает.
    /// </summary>
    public static class BrasanixUpdate
    {
        /// <summary>Установленная версия — три числа из версии сборки.</summary>
        public static Version Current
        {
            get
            {
                var v = typeof(BrasanixUpdate).Assembly.GetName().Version ?? new Version(0, 0, 0);
                return new Version(v.Major, v.Minor, Math.Max(v.Build, 0));
            }
        }

        private static string File_ => Path.Combine(BrasanixPaths.Config, "updates.txt");

        /// <summary>«Проверять обновления»; по умолчанию включено, хранится в config\updates.txt.</summary>
        public static bool Enabled
        {
            get
            {
                try
                {
                    return !File.Exists(File_) || !bool.TryParse(File.ReadAllText(File_).Trim(), out var on) || on;
                }
                catch (Exception e)
                {
                    BrasanixLog.Write("update: настройка не прочиталась — " + e.Message);
                    return true;
                }
            }
            set
            {
                try
                {
                    BrasanixPaths.Ensure(BrasanixPaths.Config);
                    File.WriteAllText(File_, value.ToString());
                    BrasanixLog.Write("update: проверять обновления — " + (value ? "да" : "нет"));
                }
                catch (Exception e) { BrasanixLog.Write("update: настройка не записалась — " + e.Message); }
            }
        }

        /// <summary>Открыть ссылку в браузере.</summary>
        public static void Open(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return;
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception e) { BrasanixLog.Write("update: ссылка не открылась — " + e.Message); }
        }

        /// <summary>Окно «О плагине» поверх окна <paramref name="owner"/>.</summary>
        public static void About(IntPtr owner) => AboutWindow.Show(owner, null);
    }
}
