namespace Brasanix.Core
{
    /// <summary>
    /// Проверка, которая упала при прогоне: её сбой попадает в отчёт,
    /// а не выдаётся за чистый результат.
    /// </summary>
    public sealed class CheckFailure
    {
        /// <summary>
        /// Id of the check that threw, so the failure can be tied to it in the report.
        /// </summary>
        public string CheckId { get; set; }

        public string DocumentTitle { get; set; }

        /// <summary>
        /// Exception text that goes into the "Сообщение" column of the CSV.
        /// </summary>
        public string Error { get; set; }
    }
}
