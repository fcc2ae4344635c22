using System;

namespace Brasanix.Core
{
    /// <summary>
    /// Регистрация исправления. Проверка ссылается на него через <see cref="BrasanixCheckAttribute.Fix"/>.
    /// </summary>
    [System.AttributeUsage(System.AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public sealed class BrasanixFixAttribute : Attribute
    {
        public BrasanixFixAttribute(string id, string title)
        {
            Id = id;
            Title = title;
        }

        public string Id { get; }
        public string Title { get; }
        public string Description { get; set; }

        /// <summary>
        /// Обернуть в транзакцию на вызов. Выключай, только если исправление само
        /// управляет транзакцией.
        /// </summary>
        public bool Transactional { get; set; } = true;
    }
}
