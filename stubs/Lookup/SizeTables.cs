// Стенд-ин API хоста (Autodesk.Revit.*): не настоящий Revit, только то, что вызывает код.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        /// <summary>Хранилище таблиц выбора семейства; null, пока его не создали.</summary>
        internal FamilySizeTableManager SizeTableManager;
    }

    public enum FamilySizeTableErrorType { Undefined, InvalidHeader, InvalidValue, CannotReadFile }

    /// <summary>Почему импорт таблицы не принят.</summary>
    public partial class FamilySizeTableErrorInfo
    {
        public FamilySizeTableErrorType FamilySizeTableErrorType { get; internal set; }
        public int InvalidColumnIndex { get; internal set; } = -1;
        public int InvalidRowIndex { get; internal set; } = -1;
        public string InvalidHeaderText { get; internal set; } = "";
    }

    /// <summary>Столбец таблицы выбора: имя, тип и единица из заголовка «Имя##spec##unit».</summary>
    public partial class FamilySizeTableColumn
    {
        internal string Header;                       // заголовок, как он пришёл в файле
        internal FamilySizeTableColumn(string header, string name, string spec, string unit)
        {
            Header = header ?? "";
            Name = name ?? "";
            _spec = string.IsNullOrEmpty(spec) || spec.Equals("other", StringComparison.OrdinalIgnoreCase)
                ? new ForgeTypeId("") : new ForgeTypeId("autodesk.spec.aec:" + spec + "-2.0.0");
            _unit = string.IsNullOrEmpty(unit) ? new ForgeTypeId("") : new ForgeTypeId("autodesk.unit.unit:" + unit + "-1.0.1");
        }

        readonly ForgeTypeId _spec, _unit;
        public string Name { get; }
        public ForgeTypeId GetSpecTypeId() => _spec;
        public ForgeTypeId GetUnitTypeId() => _unit;
        internal bool Numeric => !_spec.Empty();
    }

    /// <summary>Одна таблица: столбцы (нулевой — имена строк) и строки данных без заголовка.</summary>
    public partial class FamilySizeTable
    {
        internal readonly List<FamilySizeTableColumn> Columns;
        internal readonly List<List<string>> Rows;
        internal FamilySizeTable(List<FamilySizeTableColumn> columns, List<List<string>> rows) { Columns = columns; Rows = rows; }

        public int NumberOfColumns => Columns.Count;
        public int NumberOfRows => Rows.Count;
        public FamilySizeTableColumn GetColumnHeader(int index) => Columns[index];
        public string AsValueString(int row, int column) => Rows[row][column];
    }

    /// <summary>Таблицы выбора семейства. Импорт — из CSV-файла, имя таблицы — имя файла.</summary>
    public partial class FamilySizeTableManager
    {
        readonly Document _doc;
        readonly Dictionary<string, FamilySizeTable> _tables = new Dictionary<string, FamilySizeTable>(StringComparer.OrdinalIgnoreCase);
        internal FamilySizeTableManager(Document doc) { _doc = doc; }

        /// <summary>
        /// The family id is ignored: the manager belongs to the document, so any id, even an
        /// invalid one, gives the same manager or null.
        /// </summary>
        public static FamilySizeTableManager GetFamilySizeTableManager(Document doc, ElementId familyId) => doc?.SizeTableManager;

        /// <summary>
        /// The family id is ignored here too. Only a null document gives false, and a second call
        /// just returns true.
        /// </summary>
        public static bool CreateFamilySizeTableManager(Document doc, ElementId familyId)
        {
            if (doc == null) return false;
            if (doc.SizeTableManager != null) return true;
            doc.SizeTableManager = new FamilySizeTableManager(doc);
            doc.Undoable(() => doc.SizeTableManager = null);
            return true;
        }

        public IList<string> GetAllSizeTableNames() => _tables.Keys.OrderBy(n => n, StringComparer.Ordinal).ToList();
        public bool HasSizeTable(string name) => name != null && _tables.ContainsKey(name);
        public FamilySizeTable GetSizeTable(string name) => name != null && _tables.TryGetValue(name, out var t) ? t : null;

        public bool RemoveSizeTable(string name)
        {
            if (name == null || !_tables.TryGetValue(name, out var old)) return false;
            var key = _tables.Keys.First(k => string.Equals(k, name, StringComparison.OrdinalIgnoreCase));
            _tables.Remove(name);
            _doc.Undoable(() => _tables[key] = old);
            return true;
        }

        /// <summary>Файл читается как текст (кодировка — по BOM, без него UTF-8); значения в числовых столбцах — числа с точкой.</summary>
        public bool ImportSizeTable(Document doc, string filePath, FamilySizeTableErrorInfo errorInfo)
        {
            // The doc argument is never read; the table always goes into the document that owns
            // this manager.
            var err = errorInfo ?? new FamilySizeTableErrorInfo();
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            { err.FamilySizeTableErrorType = FamilySizeTableErrorType.CannotReadFile; return false; }

            var lines = Split(File.ReadAllText(filePath));
            if (lines.Count == 0) { err.FamilySizeTableErrorType = FamilySizeTableErrorType.InvalidHeader; return false; }

            // Ключевой столбец — имена строк: без типа, имя — из заголовка, как у остальных.
            var key = lines[0][0].Split(new[] { "##" }, StringSplitOptions.None)[0].Trim();
            var columns = new List<FamilySizeTableColumn> { new FamilySizeTableColumn(lines[0][0], key, "", "") };
            for (int c = 1; c < lines[0].Count; c++)
            {
                var parts = lines[0][c].Split(new[] { "##" }, StringSplitOptions.None);
                if (parts.Length != 3 || parts[0].Trim().Length == 0 || parts[1].Trim().Length == 0)
                {
                    err.FamilySizeTableErrorType = FamilySizeTableErrorType.InvalidHeader;
                    err.InvalidColumnIndex = c;
                    err.InvalidHeaderText = lines[0][c];
                    return false;
                }
                columns.Add(new FamilySizeTableColumn(lines[0][c], parts[0].Trim(), parts[1].Trim(), parts[2].Trim()));
            }

            var rows = new List<List<string>>();
            for (int r = 1; r < lines.Count; r++)
            {
                var row = new List<string>();
                for (int c = 0; c < columns.Count; c++)
                {
                    var v = c < lines[r].Count ? lines[r][c].Trim() : "";
                    if (columns[c].Numeric && v.Length > 0
                        && !double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                    {
                        err.FamilySizeTableErrorType = FamilySizeTableErrorType.InvalidValue;
                        err.InvalidColumnIndex = c;
                        err.InvalidRowIndex = r;
                        return false;
                    }
                    row.Add(v);
                }
                rows.Add(row);
            }

            var name = Path.GetFileNameWithoutExtension(filePath);
            var had = _tables.TryGetValue(name, out var old);
            _tables.Remove(name);
            _tables[name] = new FamilySizeTable(columns, rows);
            _doc.Undoable(() => { _tables.Remove(name); if (had) _tables[name] = old; });
            return true;
        }

        /// <summary>Выгрузка пишет ячейки через запятую как есть, без кавычек.</summary>
        public bool ExportSizeTable(string name, string filePath)
        {
            var t = GetSizeTable(name);
            if (t == null) return false;
            var sb = new StringBuilder();
            sb.Append(string.Join(",", t.Columns.Select(c => c.Header))).Append("\r\n");
            foreach (var r in t.Rows) sb.Append(string.Join(",", r)).Append("\r\n");
            File.WriteAllText(filePath, sb.ToString(), new UTF8Encoding(true));
            return true;
        }

        /// <summary>CSV через запятую, с ячейками в кавычках; пустые строки пропускаются.</summary>
        static List<List<string>> Split(string text)
        {
            var lines = new List<List<string>>();
            var row = new List<string>();
            var cell = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];
                if (quoted)
                {
                    if (ch != '"') cell.Append(ch);
                    else if (i + 1 < text.Length && text[i + 1] == '"') { cell.Append('"'); i++; }
                    else quoted = false;
                }
                else if (ch == '"') quoted = true;
                else if (ch == ',') { row.Add(cell.ToString()); cell.Clear(); }
                else if (ch == '\n' || ch == '\r')
                {
                    row.Add(cell.ToString()); cell.Clear();
                    if (row.Count > 1 || row[0].Length > 0) lines.Add(row);
                    row = new List<string>();
                    if (ch == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                }
                else cell.Append(ch);
            }
            row.Add(cell.ToString());
            if (row.Count > 1 || row[0].Length > 0) lines.Add(row);
            return lines;
        }
    }
}
