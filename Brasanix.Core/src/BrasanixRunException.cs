using System;

namespace Brasanix.Core
{
    /// <summary>
    /// Прогон не состоялся по понятной пользователю причине: её показывают диалогом, а не как сбой.
    /// </summary>
    public sealed class BrasanixRunException : Exception
    {
        public BrasanixRunException(string message) : base(message)
        {
        }
    }
}
