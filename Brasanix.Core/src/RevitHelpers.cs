using System;
using Autodesk.Revit.DB;

namespace Brasanix.Core
{
    /// <summary>
    /// Мелочи над API Revit, которые не должны ронять вызывающего: имя, заголовок, id, транзакция.
    /// </summary>
    public static class RevitHelpers
    {
        /// <summary>Заголовок документа; у закрытого документа геттер бросает — тогда null.</summary>
        public static string SafeTitle(Document doc)
        {
            try { return doc?.Title; }
            catch { return null; }
        }

        /// <summary>Element.Name умеет кинуть на не до конца собранном элементе — тогда null.</summary>
        public static string SafeName(this Element element)
        {
            try { return element?.Name; }
            catch { return null; }
        }

        // ElementId.Value, не IntegerValue: последнее устарело.
        public static long IdValue(this ElementId id)
            => id == null ? -1L : id.Value;

        public static ElementId ToElementId(long value)
            => new ElementId(value);

        /// <summary>
        /// Уже открытая транзакция; вызывающий сам делает Commit или RollBack и освобождает её.
        /// </summary>
        public static Transaction StartTransaction(Document doc, string name)
        {
            var transaction = new Transaction(doc, "Brasanix: " + name);
            if (transaction.Start() != TransactionStatus.Started)
            {
                transaction.Dispose();
                throw new InvalidOperationException("Транзакция «" + name + "» не открылась");
            }
            return transaction;
        }

        /// <summary>Встроенная категория; нет категории или она своя — INVALID.</summary>
        public static BuiltInCategory BuiltInOf(Category category)
        {
            if (category?.Id == null) return BuiltInCategory.INVALID;
            // Id встроенной категории — значение её перечисления; у своих категорий такого значения нет.
            var value = Enum.ToObject(typeof(BuiltInCategory), category.Id.Value);
            return Enum.IsDefined(typeof(BuiltInCategory), value) ? (BuiltInCategory)value : BuiltInCategory.INVALID;
        }
    }
}
