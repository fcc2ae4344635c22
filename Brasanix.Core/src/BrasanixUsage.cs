using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Brasanix.Core
{
    /// <summary>
    /// Счётчик пользования инструментами: сколько раз нажали, по id. Лежит в config\usage.txt
    /// строками «id=число». Никогда не бросает: счётчик не должен мешать работе.
    /// </summary>
    public static class BrasanixUsage
    {
        private static readonly object Sync = new object();
        private static Dictionary<string, int> _counts;
        /// <summary>Когда HitOnce последний раз засчитал id.</summary>
        private static readonly Dictionary<string, DateTime> LastOnce = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

        private static string File_ => Path.Combine(BrasanixPaths.Config, "usage.txt");

        /// <summary>Засчитать одно пользование.</summary>
        public static void Hit(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return;
            try
            {
                lock (Sync)
                {
                    var counts = _counts ??= Load();
                    counts.TryGetValue(id, out var n);
                    counts[id] = n + 1;
                    Save(counts);
                }
            }
            catch (Exception e) { BrasanixLog.Write("usage: " + id + " не засчиталось — " + e.Message); }
        }

        /// <summary>
        /// Засчитать частое действие (перетаскивание и т. п.) не чаще раза в <paramref name="minutes"/> минут.
        /// </summary>
        public static void HitOnce(string id, int minutes)
        {
            if (string.IsNullOrWhiteSpace(id)) return;
            lock (Sync)
            {
                var now = DateTime.Now;
                if (LastOnce.TryGetValue(id, out var last) && now - last < TimeSpan.FromMinutes(minutes)) return;
                LastOnce[id] = now;
            }
            Hit(id);
        }

        private static Dictionary<string, int> Load()
        {
            var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (!File.Exists(File_)) return counts;
                foreach (var line in File.ReadAllLines(File_))
                {
                    // Строка без «=» или с нечислом пропускается: счётчик лишь приблизителен.
                    int eq = line.LastIndexOf('=');
                    if (eq > 0 && int.TryParse(line.Substring(eq + 1), out var n)) counts[line.Substring(0, eq)] = n;
                }
            }
            catch (Exception e) { BrasanixLog.Write("usage: счётчики не прочитались — " + e.Message); }
            return counts;
        }

        private static void Save(Dictionary<string, int> counts)
        {
            BrasanixPaths.Ensure(BrasanixPaths.Config);
            File.WriteAllLines(File_, counts.OrderBy(c => c.Key, StringComparer.Ordinal).Select(c => c.Key + "=" + c.Value));
        }
    }
}
