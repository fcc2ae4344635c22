/*
 * Collects what one run produced: findings, failed checks, per-check timings, and counters such as
 * checks run and families opened or skipped. Summary turns the counts into one status line. ToCsv
 * writes every finding and then every failure as semicolon-separated rows, using Label and Csv to
 * fill the cells.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Brasanix.Core
{
    /// <summary>
    /// Результат прогона наборов проверок.
    /// </summary>
    public sealed class CheckReport
    {
        /// <summary>
        /// Defaults to the moment the report object is created.
        /// </summary>
        public DateTime Started { get; set; } = DateTime.Now;
        public DateTime Finished { get; set; }

        /// <summary>Что проверялось: модель или раскрытые семейства.</summary>
        public string Target { get; set; }

        public int ChecksRun { get; set; }
        public int FamiliesOpened { get; set; }
        public int FamiliesSkipped { get; set; }

        public bool Canceled { get; set; }

        /// <summary>
        /// While Finished is unset, the duration runs up to now, so a report still in progress
        /// shows elapsed time.
        /// </summary>
        public TimeSpan Duration => (Finished == default ? DateTime.Now : Finished) - Started;

        // ------------------------------------------------------------------

        public List<Finding> Findings { get; } = new List<Finding>();
        public List<CheckFailure> Failures { get; } = new List<CheckFailure>();

        /// <summary>Сколько ушло на каждую проверку.</summary>
        public Dictionary<string, long> Timings { get; } = new Dictionary<string, long>();

        public int Count(Severity severity)
        {
            // Scans all findings on each call; Summary calls it up to twice per severity.
            return Findings.Count(f => f.Severity == severity);
        }

        /// <summary>
        /// Goes through Finding.Fixable to the registry, so a FixId with no registered fix does not
        /// count.
        /// </summary>
        public bool HasFixable => Findings.Any(f => f.Fixable);

        // -----------------------------------------------------------

        public string Summary()
        {
            var parts = new List<string>();
            if (Count(Severity.Error) > 0) parts.Add($"ошибок {Count(Severity.Error)}");
            if (Count(Severity.Warning) > 0) parts.Add($"замечаний {Count(Severity.Warning)}");
            if (Count(Severity.Info) > 0) parts.Add($"к сведению {Count(Severity.Info)}");
            // Happens only when the error, warning and info counts are all zero.
            if (parts.Count == 0) parts.Add("находок нет");

            // E.g. 2 errors, no warnings, 1 info, 5 checks, no families and 12.4 s give "ошибок 2,
            // к сведению 1 · проверок 5 · 12 с".
            string text = string.Join(", ", parts)
                          + $" · проверок {ChecksRun}"
                          + (FamiliesOpened > 0 ? $", семейств открыто {FamiliesOpened}" : string.Empty)
                          + $" · {Duration.TotalSeconds:F0} с";

            // The failure count is appended only when at least one failure was recorded.
            if (Failures.Count > 0) text += $" · проверок упало {Failures.Count}";
            if (Canceled) text += " · ПРЕРВАНО";
            return text;
        }

        // ------------------------------------------------------------

        public string ToCsv()
        {
            var sb = new StringBuilder();

            // sep=; — Excel по-русски разбирает ;, а , оставляет целым числом.
            sb.AppendLine("sep=;");
            // Eleven columns; every row below must keep the same count and order.
            sb.AppendLine("Важность;Проверка;Раздел;Документ;Семейство;Объект;Категория;Id;Сообщение;Подробности;Исправление");

            // Findings are sorted by descending severity enum value, then by check id.
            foreach (Finding f in Findings.OrderByDescending(x => x.Severity).ThenBy(x => x.CheckId))
            {
                // A finding without a target gets an empty reference, whose ElementId of -1 leaves
                // the Id cell blank.
                ElementRef t = f.Target ?? new ElementRef();
                sb.AppendLine(string.Join(";",
                    Label(f.Severity), Csv(f.CheckTitle), Csv(f.Group),
                    Csv(t.DocumentTitle), Csv(t.FamilyName), Csv(t.Name),
                    Csv(t.CategoryName), t.ElementId > 0 ? t.ElementId.ToString(System.Globalization.CultureInfo.InvariantCulture) : string.Empty,
                    Csv(f.Message), Csv(f.Details), Csv(f.FixId)));
            }

            // Failures follow the findings, marked СБОЙ in the first column, with the check id in
            // the check column and the error text in the message column.
            foreach (CheckFailure x in Failures)
                sb.AppendLine(string.Join(";", "СБОЙ", Csv(x.CheckId), string.Empty,
                    Csv(x.DocumentTitle), string.Empty, string.Empty, string.Empty,
                    string.Empty, Csv(x.Error), string.Empty, string.Empty));

            return sb.ToString();
        }

        public static string Label(Severity severity)
        {
            switch (severity)
            {
                case Severity.Error: return "Ошибка";
                case Severity.Warning: return "Замечание";
                // Any severity other than Error or Warning gets the information label.
                default: return "К сведению";
            }
        }

        private static string Csv(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            // Semicolons become commas so a value cannot split its row into extra columns, and
            // line breaks become spaces to keep the row on one line.
            string s = value.Replace(";", ",").Replace("\r", " ").Replace("\n", " ");
            // A value containing quotes is wrapped in quotes and its quotes are doubled: a;"b"
            // becomes "a,""b""".
            return s.Contains("\"") ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
        }
    }
}
