using System;
using System.Collections.Generic;

namespace Brasanix.Core
{
    /// <summary>
    /// Мост хоста к обработчикам проверок: хост ничего не знает об их объектах Revit,
    /// а вызывает обработчики по имени.
    /// </summary>
    public static class BrasanixBridge
    {
        /// <summary>
        /// IDs match case-insensitively, so "A" and "a" name the same handler.
        /// </summary>
        private static readonly Dictionary<string, Func<object, string, object>> Handlers
            = new Dictionary<string, Func<object, string, object>>(StringComparer.OrdinalIgnoreCase);

        private static readonly object Sync = new object();

        /// <summary>Оболочка над вызовом без результата.</summary>
        public static void Offer(string id, Action<object, string> handler)
        {
            if (handler == null)
            {
                return;
            }

            // Wraps the action so it returns null, which makes its result look the same as "no
            // handler" to Ask.
            Offer(id, (document, argument) =>
            {
                handler(document, argument);
                return null;
            });
        }

        public static void Offer(string id, Func<object, string, object> handler)
        {
            if (string.IsNullOrWhiteSpace(id) || handler == null)
            {
                return;
            }

            lock (Sync)
            {
                // A later Offer with the same id replaces the earlier handler without any message.
                Handlers[id] = handler;
            }

            // Без этой строки по журналу не видно, зарегистрирован ли обработчик.
            BrasanixLog.Write("bridge: " + id + " — есть кому ответить");
        }

        public static bool Has(string id)
        {
            if (string.IsNullOrWhiteSpace(id))
            {
                return false;
            }

            lock (Sync)
            {
                return Handlers.ContainsKey(id);
            }
        }

        /// <summary>Вызвать обработчик, не дожидаясь результата.</summary>
        public static void Call(string id, object document, string argument)
        {
            Ask(id, document, argument);
        }

        /// <summary>Вызвать обработчик, отдав ему аргумент. Вернёт null: обработчика нет, он упал или молчит.</summary>
        public static object Ask(string id, object document, string argument)
        {
            Func<object, string, object> handler;
            // Only the lookup is under the lock; the handler runs outside it, so a handler may
            // itself call Offer or Ask without deadlocking.
            lock (Sync)
            {
                if (!Handlers.TryGetValue(id ?? string.Empty, out handler))
                {
                    return null;
                }
            }

            try
            {
                // A null argument reaches the handler as an empty string; document is passed
                // through as given.
                return handler(document, argument ?? string.Empty);
            }
            catch (Exception e)
            {
                BrasanixLog.Write("bridge: " + id + " — обработчик упал: " + e);
                return null;
            }
        }
    }
}
