// Стенд-ин API хоста (Autodesk.Revit.*): не настоящий Revit, только то, что вызывает код.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>Предупреждение, которое документ держит после транзакции.</summary>
    public partial class FailureMessage
    {
        private readonly FailureSeverity _severity;
        private readonly string _text;
        private readonly List<ElementId> _failing;

        /// <summary>Стенд-ин: в API сообщение строится по FailureDefinitionId.</summary>
        public FailureMessage(FailureSeverity severity, string text, params ElementId[] failingElements)
        {
            _severity = severity;
            _text = text;
            _failing = failingElements.ToList();
        }

        public string GetDescriptionText() => _text;
        public FailureSeverity GetSeverity() => _severity;
        public ICollection<ElementId> GetFailingElements() => _failing.ToList();
    }

    public partial class Document
    {
        private readonly List<FailureMessage> _warnings = new List<FailureMessage>();

        public IList<FailureMessage> GetWarnings() => _warnings.ToList();

        /// <summary>Стенд-ин: предупреждение остаётся в документе (в Revit — после Commit).</summary>
        public void AddWarning(FailureMessage warning)
        {
            _warnings.Add(warning);
            Undoable(() => _warnings.Remove(warning));
        }
    }

    /// <summary>Сведения о файле без его открытия. Стенд-ин .rfa не читает: версия — текущая.</summary>
    public partial class BasicFileInfo : IDisposable
    {
        /// <summary>Стенд-ин: версия, которой «сохранены» файлы.</summary>
        public static string CurrentFormat { get; } = "2025";

        private BasicFileInfo(string format) { Format = format; }

        public string Format { get; }
        public bool IsSavedInCurrentVersion => Format == CurrentFormat;

        public static BasicFileInfo Extract(string file)
        {
            if (!File.Exists(file)) throw new FileNotFoundException("Нет файла", file);
            return new BasicFileInfo(CurrentFormat);
        }

        public void Dispose() { }
    }
}
