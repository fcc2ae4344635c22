using System;
using System.Collections.Generic;

namespace Brasanix.Core
{
    /// <summary>
    /// Находка одной проверки по одному объекту.
    /// </summary>
    public sealed class Finding
    {
        /// <summary>
        /// Copied from the check attribute when the finding is added.
        /// </summary>
        public string CheckId { get; set; }
        public string CheckTitle { get; set; }
        public string Group { get; set; }

        /// <summary>
        /// Either the check's default or one set per finding.
        /// </summary>
        public Severity Severity { get; set; }

        public string Message { get; set; }
        public string Details { get; set; }

        /// <summary>Где именно. Для семейства объекта может не быть.</summary>
        public ElementRef Target { get; set; }

        /// <summary>Id исправления в реестре <see cref="BrasanixRegistry"/>; пусто — только увидеть.</summary>
        public string FixId { get; set; }

        /// <summary>Значения, найденные проверкой — чтобы исправление не разбирало текст сообщения.</summary>
        public IDictionary<string, string> Data { get; set; }

        /// <summary>Когда находка сделана.</summary>
        public DateTime Found { get; set; } = DateTime.Now;

        /// <summary>
        /// A fix id that is not registered means the finding is only for viewing.
        /// </summary>
        public bool Fixable => !string.IsNullOrEmpty(FixId) && BrasanixRegistry.FindFix(FixId) != null;

        /// <summary>
        /// A missing Data, a null key or an absent key all return null.
        /// </summary>
        public string Get(string key)
        {
            return Data != null && key != null && Data.TryGetValue(key, out string v) ? v : null;
        }

        /// <summary>
        /// Uses ElementRef.ToString, so the place is shown on one line.
        /// </summary>
        public override string ToString() => $"[{Severity}] {Target} — {Message}";
    }
}
