namespace Brasanix.Core
{
    /// <summary>
    /// Итог одного применения исправления к её находкам.
    /// </summary>
    public sealed class FixOutcome
    {
        /// <summary>Сколько исправлений действительно внесено в документ.</summary>
        public int Fixed { get; set; }

        /// <summary>Сколько находок оставлено без изменений.</summary>
        public int Skipped { get; set; }

        /// <summary>
        /// Пояснение к итогу, например почему исправление ничего не сделало.
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// Исправление не смогло сработать. Считается отдельно от <see cref="Fixed"/>.
        /// </summary>
        public bool Failed { get; set; }

        /// <summary>
        /// Failed stays false here; a fix that did nothing should use Nothing, and one that broke
        /// should use Fail.
        /// </summary>
        public static FixOutcome Ok(int fixedCount, int skipped = 0, string message = null)
            => new FixOutcome { Fixed = fixedCount, Skipped = skipped, Message = message };

        /// <summary>
        /// Fixed and Skipped stay zero, so the summary reads "исправлено 0" followed by the
        /// message.
        /// </summary>
        public static FixOutcome Nothing(string message = null)
            => new FixOutcome { Message = message ?? "Исправлять нечего" };

        /// <summary>
        /// Fixed and Skipped are left at zero, and ToString prints only the message for a failed
        /// outcome.
        /// </summary>
        public static FixOutcome Fail(string message) => new FixOutcome { Failed = true, Message = message };

        public override string ToString()
        {
            // A failed outcome hides its counts, so any partial Fixed value set on it never
            // appears in the text.
            if (Failed)
            {
                return "не удалось: " + Message;
            }
            var text = $"исправлено {Fixed}";
            if (Skipped > 0)
            {
                text += $", пропущено {Skipped}";
            }
            if (!string.IsNullOrEmpty(Message))
            {
                text += " — " + Message;
            }
            return text;
        }
    }
}
