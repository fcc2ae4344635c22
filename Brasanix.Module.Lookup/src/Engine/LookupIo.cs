/*
 * Moves a family's lookup (size) tables between a Revit family document and in-memory LookupTable
 * objects, using CSV files in a shared exchange folder as the carrier. Reading takes each table's
 * cell values from the size-table API, falls back to the exported CSV for cells the API leaves
 * empty, and takes headers from the CSV when its width matches. Writing runs one transaction with
 * one subtransaction per table, writes each table to CSV and imports it. After each import it
 * checks that the non-ASCII text came back unchanged, trying encodings in turn and remembering the
 * one that worked in the static _preferred field. Errors are gathered into an ApplyResult and
 * turned into a readable summary instead of being thrown to the caller.
 */
using Autodesk.Revit.DB;
using Brasanix.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Brasanix.Module.Lookup.Engine
{
    public static class LookupIo
    {
        /// <summary>
        /// Static, so one value is shared by every document for the life of the process. It is set
        /// only after a verified round trip in Import, so Candidates offers it first on the next
        /// write.
        /// </summary>
        static Encoding _preferred;                       // кодировка, которую Revit принял, — ему же и отдаём
        /// <summary>
        /// Папка обмена с Revit.
        /// </summary>
        public static string ExchangeDir
            => BrasanixPaths.Ensure(Path.Combine(BrasanixPaths.Root, "lookup"));

        #region Чтение

        /// <summary>
        /// Прочитать таблицы семейства.
        /// </summary>
        public static LookupSnapshot Read(Document doc)
        {
            var snap = new LookupSnapshot();
            // A null or project document yields an empty snapshot, not an error.
            if (doc == null || !doc.IsFamilyDocument) return snap;

            snap.FamilyName = doc.Title;
            var mgr = Manager(doc);
            if (mgr == null) return snap;

            foreach (var name in mgr.GetAllSizeTableNames())
            {
                try
                {
                    var t = ReadTable(mgr, name, snap);
                    // Note holds a single message, so a later failing table replaces the note left
                    // by an earlier one.
                    if (t == null) { snap.Note = "Таблицу «" + name + "» прочитать не удалось"; continue; }
                    t.OriginalName = name;
                    t.Source       = "семейство";
                    // Marks the freshly read state as saved, so a table read in this way is not
                    // dirty until it is edited.
                    t.MarkSaved();
                    snap.Tables.Add(t);
                }
                catch (Exception ex)
                {
                    BrasanixLog.Write("lookup: таблица «" + name + "» не прочитана: " + ex.Message);
                    // Only the first line of the exception message reaches the user; the log keeps
                    // the whole message.
                    snap.Note = "Таблицу «" + name + "» прочитать не удалось: " + First(ex.Message);
                }
            }
            return snap;
        }

        /// <summary>
        /// Таблица целиком. Значения — из API, а где API не ответил — из выгрузки в CSV.
        /// Шапка берётся из выгрузки, если её ширина совпала с API; иначе заголовки
        /// восстанавливаются по API, и автору об этом сообщается.
        /// </summary>
        static LookupTable ReadTable(FamilySizeTableManager mgr, string name, LookupSnapshot snap)
        {
            var api    = mgr.GetSizeTable(name);
            var csv    = Export(mgr, name);
            // If the API returns no table but an export exists, the whole table, headers included,
            // is built from the CSV alone.
            if (api == null) return csv == null ? null : LookupTable.FromCsv(name, csv);

            var rows   = csv != null ? LookupCsv.Parse(csv) : new List<List<string>>();
            var width  = api.NumberOfColumns;
            // The CSV header row is used only when its cell count equals the API column count; any
            // other width means the export cannot be aligned column by column.
            var legend = rows.Count > 0 && rows[0].Count == width ? rows[0] : null;

            if (legend == null)                               // выгрузка не подошла — только API
            {
                legend = new List<string>();
                for (int c = 0; c < width; c++) legend.Add(HeaderOf(api.GetColumnHeader(c)));
                snap.Note = "Заголовки таблицы «" + name + "» восстановлены по API — проверьте типы столбцов";
            }

            var t = new LookupTable { Name = name, Columns = legend.Select(ColumnHeader.Parse).ToList() };
            for (int r = 0; r < api.NumberOfRows; r++)
            {
                var line = r + 1 < rows.Count && rows[r + 1].Count == width ? rows[r + 1] : null;
                var vals = new List<string>();
                for (int c = 0; c < width; c++)
                {
                    string v = null;
                    // AsValueString may throw for a cell, which is treated the same as a null
                    // value, and the CSV cell is used instead.
                    try { v = api.AsValueString(r, c); } catch { }
                    if (v == null && line != null) v = line[c];
                    vals.Add(Tidy(v ?? "", t.Columns[c]));
                }
                t.Rows.Add(vals);
            }
            return t;
        }

        /// <summary>
        /// Числовое значение без хвостовых нулей: «100.000» → «100».
        /// </summary>
        static string Tidy(string value, ColumnHeader head)
        {
            var s = Invariant(value);
            // Only numeric columns holding a decimal point are trimmed; text columns and whole
            // numbers pass through after comma conversion.
            if (head == null || !head.Numeric || s.IndexOf('.') < 0) return s;
            double v;
            if (!double.TryParse(s, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out v)) return s;
            // "100.000" loses its zeros to give "100." and then its point to give "100"; "100.500"
            // gives "100.5". ".000" becomes empty and "-.0" becomes "-", and both are returned as
            // "0".
            s = s.TrimEnd('0').TrimEnd('.');
            return s.Length == 0 || s == "-" ? "0" : s;
        }

        static string Export(FamilySizeTableManager mgr, string name)
        {
            try
            {
                var path = Path.Combine(LookupIo.ExchangeDir, BrasanixPaths.SafeFileName(name) + ".csv");
                // The old file is deleted first, so the File.Exists check after exporting proves
                // that this export wrote it.
                if (File.Exists(path)) File.Delete(path);
                if (!mgr.ExportSizeTable(name, path) || !File.Exists(path)) return null;
                return LookupCsv.ReadFile(path);
            }
            catch (Exception ex)
            { BrasanixLog.Write("lookup: выгрузка «" + name + "» не удалась: " + ex.Message); return null; }
        }

        /// <summary>
        /// Заголовок столбца в виде «Имя##spec##unit»; столбец без типа — «Имя##other##».
        /// </summary>
        static string HeaderOf(FamilySizeTableColumn col)
        {
            if (col == null) return "";
            var name = col.Name ?? "";
            var spec = Token(col.GetSpecTypeId());
            // A column with no spec keeps its name with the "other" marker and an empty unit; a
            // column with neither spec nor name yields an empty header.
            if (string.IsNullOrEmpty(spec)) return string.IsNullOrEmpty(name) ? "" : name + "##other##";
            return name + "##" + spec + "##" + Token(col.GetUnitTypeId());
        }

        static string Token(Autodesk.Revit.DB.ForgeTypeId id)
        {
            if (id == null || id.Empty()) return "";
            var s = id.TypeId ?? "";
            // Keeps the part after the last colon and cuts at the last hyphen:
            // "x:millimeters-1.0.1" becomes "millimeters". The `hyphen > 0` test leaves a leading
            // hyphen in place.
            int i = s.LastIndexOf(':');
            if (i >= 0) s = s.Substring(i + 1);
            int hyphen = s.LastIndexOf('-');                  // «millimeters-1.0.1» → «millimeters»
            if (hyphen > 0) s = s.Substring(0, hyphen);
            return s;
        }

        static string Invariant(string value)                 // десятичная запятая текущей культуры → точка
        {
            var s = (value ?? "").Trim();
            // A value with no comma is returned trimmed and unchanged.
            if (s.IndexOf(',') < 0) return s;
            double d;
            // The value is parsed in the current culture and written with a point: under a
            // comma-decimal culture "1,5" becomes "1.5". NumberStyles.Float does not allow group
            // separators, so where the comma is a thousands separator parsing fails and the text
            // stays as it is.
            return double.TryParse(s, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.CurrentCulture, out d)
                ? d.ToString("0.############", System.Globalization.CultureInfo.InvariantCulture) : s;
        }

        #endregion

        #region Запись

        /// <summary>
        /// Записать таблицы в семейство одной транзакцией. Каждая таблица — своя
        /// подтранзакция, поэтому отказ одной таблицы не отменяет запись остальных.
        /// </summary>
        public static ApplyResult Apply(Document doc, IList<LookupTable> tables)
        {
            var res = new ApplyResult();
            if (doc == null || !doc.IsFamilyDocument || tables == null || tables.Count == 0)
            { res.Summary = "Записывать нечего."; return res; }

            // The manager is always looked up by the owner family's id, both here and in WriteOne.
            var famId = doc.OwnerFamily.Id;

            var hush = new HushFailures();

            using (var tx = new Transaction(doc, "Brasanix: таблицы выбора"))
            {
                tx.Start();
                var opts = tx.GetFailureHandlingOptions();
                // HushFailures collects the failures Revit raises during the transaction, and
                // Describe lists them when the transaction is rolled back.
                opts.SetFailuresPreprocessor(hush);
                opts.SetForcedModalHandling(false);
                opts.SetClearAfterRollback(true);
                tx.SetFailureHandlingOptions(opts);

                // If the family has no size-table manager yet, one is created inside the
                // transaction. If creation fails, the error is only logged, and each table then
                // fails in WriteOne with its own reason.
                if (FamilySizeTableManager.GetFamilySizeTableManager(doc, famId) == null)
                {
                    try { FamilySizeTableManager.CreateFamilySizeTableManager(doc, famId); }
                    catch (Exception ex) { BrasanixLog.Write("lookup: хранилище не создано: " + ex.Message); }
                }

                foreach (var t in tables)
                {
                    // Each table gets its own subtransaction, so rolling it back undoes a
                    // half-done remove and import of that table only.
                    using (var sub = new SubTransaction(doc))
                    {
                        sub.Start();
                        try
                        {
                            WriteOne(doc, famId, t, res);
                            sub.Commit();
                        }
                        catch (Exception ex)
                        {
                            sub.RollBack();
                            res.Failed.Add(new TableFail { Name = t.Name, Reason = First(ex.Message) });
                        }
                    }
                }

                // The final commit can still be refused. In that case every table counted as
                // written or removed is undone, so the counters are reset to zero.
                var status = tx.Commit();
                if (status != TransactionStatus.Committed)
                {
                    res.RolledBack = true;             // Revit не дал принять правки: ни записанное, ни удалённое в семействе не осталось
                    res.Written = 0; res.Removed = 0;
                }
            }

            // The summary is built after the transaction is disposed, so the failures HushFailures
            // gathered at commit are already available.
            res.Summary = Describe(res, hush);
            BrasanixLog.Write("lookup: записано " + res.Written + ", удалено " + res.Removed + ", не принято " + res.Failed.Count + (res.RolledBack ? ", откат" : ""));
            return res;
        }
        /// <summary>
        /// Applies one table's change: removes the table under its old name, then either counts a
        /// deletion or replaces any table with the new name and imports the contents. Any failure
        /// throws, and Apply turns it into a TableFail.
        /// </summary>
        static void WriteOne(Document doc, ElementId famId, LookupTable table, ApplyResult res)
        {
            var mgr = FamilySizeTableManager.GetFamilySizeTableManager(doc, famId)
                      ?? throw new InvalidOperationException("в семействе нет хранилища таблиц выбора");

            // Переименование = удалить прежнюю и создать новую: из API размера таблицы
            // имя не меняется.
            if (!string.IsNullOrEmpty(table.OriginalName) && mgr.HasSizeTable(table.OriginalName))
            {
                // The table stored under the original name is always removed first, for unchanged
                // names too, so a table keeping its name is recreated rather than updated.
                if (!mgr.RemoveSizeTable(table.OriginalName))
                    throw new InvalidOperationException("Revit не дал удалить прежнюю таблицу «" + table.OriginalName + "»");
            }

            // A deleted table stops here, after its old copy has been removed; it is never
            // imported again.
            if (table.Deleted) { res.Removed++; return; }

            // A different table already holding the target name is overwritten. If Revit refuses
            // to remove it, the rename fails instead of clashing on import.
            if (mgr.HasSizeTable(table.Name) && !mgr.RemoveSizeTable(table.Name))
                throw new InvalidOperationException("в семействе уже есть таблица «" + table.Name + "», и она не удаляется");

            Import(doc, mgr, table, res);
            res.Written++;
        }

        /// <summary>
        /// Записать одну таблицу. Кодировки пробуются по очереди; после каждого импорта
        /// сверяем, что весь не-ASCII текст прочитан обратно без искажений, и подошедшую
        /// кодировку запоминаем. Если не сошлась ни одна, таблица записывается в первой
        /// принятой Revit кодировке с предупреждением.
        /// </summary>
        static void Import(Document doc, FamilySizeTableManager mgr, LookupTable table, ApplyResult res)
        {
            // The name goes to Revit as the file name, so a name the file system refuses is not
            // written anywhere; the table fails as LookupValidation already warns.
            if (table.Name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                throw new InvalidOperationException("в имени недопустимые символы — файловая система такое имя не примет");
            // The table name is used as the file name unmodified, unlike Export, which passes it
            // through SafeFileName. That is why invalid characters are rejected above.
            var path  = Path.Combine(LookupIo.ExchangeDir, table.Name + ".csv");
            var text  = table.ToCsv();
            // The set of non-ASCII headers and cells is computed once and used to check every
            // candidate encoding.
            var texts = NonAscii(table);

            Encoding fallback = null;
            string   lastCause = null;

            foreach (var enc in Candidates())
            {
                File.WriteAllText(path, text, enc);
                var err = new FamilySizeTableErrorInfo();
                // A rejected file records Revit's reason, so if nothing is accepted the error from
                // the last attempt is the one thrown.
                if (!mgr.ImportSizeTable(doc, path, err)) { lastCause = Explain(err); continue; }

                // Only an encoding whose import reads back correctly becomes the preferred one;
                // the accepted-but-garbled fallback is never remembered.
                if (RoundTripOk(mgr, table, texts)) { _preferred = enc; return; }
                // The first encoding Revit accepts becomes the fallback, even if its contents read
                // back wrong.
                if (fallback == null) fallback = enc;
                lastCause = "Revit принял файл, но прочитал из него не то, что мы записали";
                // The faulty import is removed so the next candidate's import does not meet a
                // table with the same name.
                mgr.RemoveSizeTable(table.Name);              // не оставлять корявую копию
            }

            if (fallback == null)
                throw new InvalidOperationException(lastCause ?? "Revit не принял файл таблицы");

            // The fallback has to be written and imported again, because its earlier import was
            // removed.
            File.WriteAllText(path, text, fallback);
            var retryError = new FamilySizeTableErrorInfo();
            if (!mgr.ImportSizeTable(doc, path, retryError))
                throw new InvalidOperationException(Explain(retryError));
            res.Warnings.Add("«" + table.Name + "»: " + lastCause
                             + " — проверьте кириллицу и числа");
        }

        /// <summary>
        /// Сначала кодировка, подошедшая в прошлый раз, затем остальные кандидаты.
        /// </summary>
        static IEnumerable<Encoding> Candidates()
        {
            // Candidates are produced lazily, so the value of _preferred is read when the loop in
            // Import starts.
            if (_preferred != null) yield return _preferred;
            foreach (var enc in LookupCsv.WriteCandidates)
                if (_preferred == null || !Same(enc, _preferred)) yield return enc;
        }

        /// <summary>
        /// Code page alone cannot tell UTF-8 with a byte-order mark from UTF-8 without one, since
        /// both use 65001; preamble length (3 against 0) separates them.
        /// </summary>
        static bool Same(Encoding a, Encoding b)
            => a.CodePage == b.CodePage && a.GetPreamble().Length == b.GetPreamble().Length;

        /// <summary>
        /// Заголовки и ячейки с не-ASCII символами — по ним сверяется прочитанное обратно.
        /// </summary>
        static HashSet<string> NonAscii(LookupTable table)
        {
            // Strings are trimmed and compared ordinally, the same way RoundTripOk builds its
            // read-back set.
            var set = new HashSet<string>(StringComparer.Ordinal);
            foreach (var c in table.Columns)
                if (HasNonAscii(c.Name)) set.Add(c.Name.Trim());
            foreach (var row in table.Rows)
                foreach (var v in row)
                    if (HasNonAscii(v)) set.Add(v.Trim());
            return set;
        }

        static bool HasNonAscii(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return false;
            // Any UTF-16 code unit above 127 counts, so Cyrillic letters and symbols such as the
            // degree sign all mark a value for checking.
            foreach (var c in s) if (c > 127) return true;
            return false;
        }

        static bool RoundTripOk(FamilySizeTableManager mgr, LookupTable table, ICollection<string> texts)
        {
            var back = mgr.GetSizeTable(table.Name);
            if (back == null) return false;
            // A different row count means Revit split or merged lines, which usually comes from a
            // wrong encoding or wrong quoting.
            if (back.NumberOfRows != table.Rows.Count)
            {
                BrasanixLog.Write("lookup: «" + table.Name + "» строк записано " + table.Rows.Count
                               + ", прочитано " + back.NumberOfRows);
                return false;
            }
            // With no non-ASCII text, a matching row count is the whole check.
            if (texts.Count == 0) return true;

            var readBack = new HashSet<string>(StringComparer.Ordinal);
            for (int c = 0; c < back.NumberOfColumns; c++)
                try { var n = back.GetColumnHeader(c)?.Name; if (n != null) readBack.Add(n.Trim()); } catch { }
            for (int r = 0; r < back.NumberOfRows; r++)
                for (int c = 0; c < back.NumberOfColumns; c++)
                    try { var v = back.AsValueString(r, c); if (v != null) readBack.Add(v.Trim()); } catch { }

            // The check is by membership, not position: each expected string must appear somewhere
            // among the read-back headers or cells.
            return texts.All(readBack.Contains);
        }

        #endregion

        #region Разбор ошибок Revit

        static FamilySizeTableManager Manager(Document doc)
        {
            // A missing owner family or an API exception gives null, which Read treats as a family
            // without tables.
            try { return FamilySizeTableManager.GetFamilySizeTableManager(doc, doc.OwnerFamily.Id); }
            catch (Exception ex) { BrasanixLog.Write("lookup: хранилище таблиц недоступно: " + ex.Message); return null; }
        }

        static string Explain(FamilySizeTableErrorInfo err)
        {
            if (err == null) return "Revit не принял файл таблицы";
            try
            {
                var what = "Revit не принял файл (" + err.FamilySizeTableErrorType + ")";
                // The indexes are shown one-based for the user; index 2 is reported as column 3.
                if (err.InvalidColumnIndex > 0) what += ", столбец " + (err.InvalidColumnIndex + 1);
                if (err.InvalidRowIndex > 0)    what += ", строка " + (err.InvalidRowIndex + 1);
                if (!string.IsNullOrWhiteSpace(err.InvalidHeaderText)) what += ": заголовок «" + err.InvalidHeaderText + "»";
                return what;
            }
            catch { return "Revit не принял файл таблицы"; }
        }

        /// <summary>
        /// Splits on both CR and LF, so a Windows line break still leaves only the first line.
        /// </summary>
        static string First(string message) => (message ?? "").Split('\r', '\n')[0];

        static string Describe(ApplyResult res, HushFailures hush)
        {
            if (res.RolledBack)
            {
                // At most five Revit messages are listed, to keep the dialog short.
                var why = hush.Errors.Count > 0
                    ? "\n\nRevit сообщил:\n" + string.Join("\n", hush.Errors.Take(5))
                    : "";
                return "Правки откачены: Revit не дал их применить." + why + "\n\nВ семействе ничего не изменилось.";
            }

            var parts = new List<string>();
            if (res.Written > 0) parts.Add("записано таблиц: " + res.Written);
            if (res.Removed > 0) parts.Add("удалено: " + res.Removed);
            // With Written = 2 and Removed = 1 the result is "Записано таблиц: 2, удалено: 1.";
            // only the first part is capitalized.
            string s = parts.Count == 0 ? "Ничего не записано."
                : char.ToUpper(parts[0][0]) + parts[0].Substring(1) + (parts.Count > 1 ? ", " + parts[1] : "") + ".";

            if (res.Failed.Count > 0)
                s += "\n\nНе принято " + res.Failed.Count + ":\n" + string.Join("\n", res.Failed.Take(6).Select(f => "· " + f.Name + " — " + f.Reason));
            if (res.Warnings.Count > 0)
                s += "\n\n" + string.Join("\n", res.Warnings.Take(6).Select(w => "· " + w));
            // The undo hint appears only when something was actually written or removed.
            if (res.Written > 0 || res.Removed > 0)
                s += "\n\nОтменяется одним Ctrl+Z в Revit.";
            return s;
        }

        #endregion
    }
}
