namespace Brasanix.Core
{
    /// <summary>
    /// Замена версии в фоне («скачать сейчас, включить при следующем запуске»). Загрузчика в этом
    /// коде нет, поэтому ничего не ждёт: состояние всегда «покой».
    /// </summary>
    public static class BrasanixUpgrade
    {
        public enum State { Idle, Ready, Busy, Failed }

        /// <summary>Версия, которая включится при следующем запуске.</summary>
        public static string Pending { get; }

        public static State Status { get; } = State.Idle;

        /// <summary>Возвращается прежняя версия вместо отозванной.</summary>
        public static bool IsRollback { get; }
    }
}
