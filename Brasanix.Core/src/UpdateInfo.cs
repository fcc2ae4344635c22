namespace Brasanix.Core
{
    /// <summary>
    /// Что известно о новой версии: номер, ссылки, сообщение и «что нового».
    /// </summary>
    public sealed class UpdateInfo
    {
        /// <summary>Вышла версия новее установленной.</summary>
        public bool IsNewer { get; set; }

        /// <summary>Номер последней версии, например «2.4.1».</summary>
        public string Latest { get; set; }

        /// <summary>Сообщение пользователям, не привязанное к версии.</summary>
        public string Message { get; set; }

        public bool HasMessage => !string.IsNullOrWhiteSpace(Message);

        /// <summary>«Что нового» — текстом.</summary>
        public string News { get; set; }

        /// <summary>Ссылка на описание выпуска.</summary>
        public string Notes { get; set; }

        /// <summary>Ссылка на скачивание.</summary>
        public string Url { get; set; }
    }
}
