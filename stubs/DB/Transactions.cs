// Стенд-ин API хоста (Autodesk.Revit.*): не настоящий Revit, только то, что вызывает код.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed, Pending, Error, Proceed }

    /// <summary>Откат возвращает документ к отметке Start по журналу Document.Undoable.</summary>
    public abstract class UndoScope : IDisposable
    {
        private readonly Document _doc;
        private int _mark;

        protected UndoScope(Document doc, string name)
        {
            _doc = doc ?? throw new ArgumentNullException(nameof(doc));
            Name = name;
        }

        protected Document Doc => _doc;
        public string Name { get; }
        public TransactionStatus Status { get; protected set; } = TransactionStatus.Uninitialized;

        public TransactionStatus Start()
        {
            if (Status == TransactionStatus.Started) throw new InvalidOperationException("Уже начата");
            _mark = _doc.UndoMark;
            _doc.OpenTransactions++;
            return Status = TransactionStatus.Started;
        }

        public bool HasStarted() => Status == TransactionStatus.Started;

        protected void RequireStarted()
        {
            if (Status != TransactionStatus.Started) throw new InvalidOperationException("Не начата");
        }

        protected TransactionStatus Close(bool keep)
        {
            RequireStarted();
            if (!keep) _doc.UndoTo(_mark);
            _doc.OpenTransactions--;
            return Status = keep ? TransactionStatus.Committed : TransactionStatus.RolledBack;
        }

        public TransactionStatus RollBack()
        {
            if (this is Transaction) _doc.DropFailures();
            return Close(false);
        }

        public void Dispose()
        {
            if (Status == TransactionStatus.Started) RollBack();
        }
    }

    public partial class Transaction : UndoScope
    {
        private FailureHandlingOptions _options = new FailureHandlingOptions();

        public Transaction(Document document, string name) : base(document, name) { }
        public Transaction(Document document) : base(document, null) { }

        public FailureHandlingOptions GetFailureHandlingOptions() => _options;
        public void SetFailureHandlingOptions(FailureHandlingOptions options) => _options = options;

        /// <summary>Сообщения идут препроцессору; неудалённая ошибка или ProceedWithRollBack откатывают.</summary>
        public TransactionStatus Commit()
        {
            RequireStarted();
            var failures = Doc.TakeFailures();
            if (failures.Count > 0)
            {
                var accessor = new FailuresAccessor(failures);
                var result = _options.Preprocessor?.PreprocessFailures(accessor) ?? FailureProcessingResult.Continue;
                if (result == FailureProcessingResult.ProceedWithRollBack
                    || accessor.GetFailureMessages().Any(m => m.GetSeverity() >= FailureSeverity.Error))
                    return Close(false);
            }
            return Close(true);
        }
    }

    public partial class SubTransaction : UndoScope
    {
        public SubTransaction(Document document) : base(document, null) { }
        public TransactionStatus Commit() => Close(true);
    }

    public partial class TransactionGroup : UndoScope
    {
        public TransactionGroup(Document document, string name) : base(document, name) { }
        public TransactionGroup(Document document) : base(document, null) { }
        public TransactionStatus Commit() => Close(true);
        /// <summary>
        /// Assimilate does the same as Commit here. In Revit it merges the group's transactions
        /// into a single undo record.
        /// </summary>
        public TransactionStatus Assimilate() => Close(true);
    }

    public enum FailureSeverity { None, Warning, Error, DocumentCorruption }

    public enum FailureProcessingResult { Continue, ProceedWithCommit, WaitForUserInput, ProceedWithRollBack }

    public interface IFailuresPreprocessor
    {
        FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
    }

    public partial class FailureHandlingOptions
    {
        internal IFailuresPreprocessor Preprocessor;

        public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor preprocessor) { Preprocessor = preprocessor; return this; }
        /// <summary>
        /// This option and the next one are ignored in this stub and only return this. Revit keeps
        /// both and applies them when failures are processed at the end of the transaction.
        /// </summary>
        public FailureHandlingOptions SetForcedModalHandling(bool value) => this;
        public FailureHandlingOptions SetClearAfterRollback(bool value) => this;
    }

    public partial class FailureMessageAccessor
    {
        private readonly FailureSeverity _severity;
        private readonly string _text;

        internal FailureMessageAccessor(FailureSeverity severity, string text) { _severity = severity; _text = text; }

        public FailureSeverity GetSeverity() => _severity;
        public string GetDescriptionText() => _text;
    }

    public partial class FailuresAccessor
    {
        private readonly List<FailureMessageAccessor> _messages;

        internal FailuresAccessor(List<FailureMessageAccessor> messages) { _messages = messages; }

        public IList<FailureMessageAccessor> GetFailureMessages() => _messages.ToList();

        public void DeleteWarning(FailureMessageAccessor message)
        {
            if (message.GetSeverity() != FailureSeverity.Warning) throw new ArgumentException("Удалить можно только предупреждение");
            _messages.Remove(message);
        }

    }
}
