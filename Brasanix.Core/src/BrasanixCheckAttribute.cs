using System;
using Autodesk.Revit.DB;

namespace Brasanix.Core
{
    /// <summary>
    /// Одна проверка. Объявляется над классом, реализующим <see cref="IBrasanixCheck"/>.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public sealed class BrasanixCheckAttribute : Attribute
    {
        /// <summary>
        /// Id and title are required; everything else has defaults.
        /// </summary>
        public BrasanixCheckAttribute(string id, string title)
        {
            Id = id;
            Title = title;
        }

        /// <summary>Устойчивый id проверки.</summary>
        public string Id { get; }

        /// <summary>
        /// Copied into each finding as CheckTitle.
        /// </summary>
        public string Title { get; }

        /// <summary>Где работает: в модели или в каждом семействе по очереди.</summary>
        public CheckScope Scope { get; set; }

        /// <summary>Раздел в окне проверок.</summary>
        public string Group { get; set; }

        /// <summary>Степень, если проверка не поставит свою на каждый объект.</summary>
        public Severity Severity { get; set; } = Severity.Warning;

        /// <summary>Порядок в списке проверок.</summary>
        public int Order { get; set; } = 100;

        /// <summary>Включена ли проверка по умолчанию.</summary>
        public bool EnabledByDefault { get; set; } = true;

        /// <summary>
        /// По каким категориям сузить выборку в модели.
        /// </summary>
        public BuiltInCategory[] Categories { get; set; }

        /// <summary>
        /// Free-text description shown alongside the check.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Проверка меняет документ. По умолчанию false.
        /// </summary>
        public bool ChangesDocument { get; set; }

        /// <summary>Id исправления по умолчанию.</summary>
        public string Fix { get; set; }
    }
}
