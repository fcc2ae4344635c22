using System;
using System.Collections.Generic;
using System.Linq;

namespace Brasanix.Module.Lookup.Engine
{
    /// <summary>
    /// Таблица выбора семейства: заголовки столбцов и строки значений в текстовом виде.
    /// </summary>
    public class LookupTable
    {
        public string Name = "";
        public string OriginalName;                 // имя, с которым прочитана из семейства: переименование = удалить старую и создать новую
        public List<ColumnHeader> Columns = new List<ColumnHeader>();
        public List<List<string>> Rows = new List<List<string>>();
        public string Source = "";                 // откуда пришла, для окна
        public bool   Deleted;                     // семейство уже содержит таблицу, а сейчас её уберут
        public int    KeyColumns = 1;              // сколько ведущих столбцов — ключ выбора
        /// <summary>
        /// This holds the CSV as it was last saved. Comparing against it tells whether the table
        /// has edits, and it can rebuild the saved state.
        /// </summary>
        string _saved = "";                        // снимок сохранённого вида: признак грязности и точка отката правки

        public bool IsNew     => OriginalName == null;
        public bool Renamed   => !IsNew && !string.Equals(Name, OriginalName, StringComparison.Ordinal);
        /// <summary>
        /// A deleted table is dirty only if it already exists in the family. A new table is always
        /// dirty. Otherwise the table is dirty when it was renamed or its CSV text differs from the
        /// saved one.
        /// </summary>
        public bool IsDirty   => Deleted ? !IsNew : IsNew || Renamed || ToCsv() != _saved;
        public int  ValueColumns => Math.Max(0, Columns.Count - 1);

        public void MarkSaved() => _saved = ToCsv();

        /// <summary>
        /// Таблица в том виде, в котором она была сохранена последний раз.
        /// Для новой таблицы отправной точки нет — null.
        /// </summary>
        public LookupTable Baseline()
        {
            if (IsNew || string.IsNullOrEmpty(_saved)) return null;
            // The baseline is rebuilt from the saved CSV under the original name, so it is
            // independent of any later edits to this instance.
            return FromCsv(OriginalName ?? Name, _saved);
        }

        /// <summary>Записываемый вид: заголовок — строка 1.</summary>
        public string ToCsv()
        {
            // Every row is padded or cut to the header width, so the written file is always
            // rectangular.
            var rows = new List<IEnumerable<string>> { Columns.Select(c => c.Raw).ToList() };
            foreach (var r in Rows) rows.Add(Fit(r, Columns.Count));
            return LookupCsv.Build(rows);
        }

        public static LookupTable FromCsv(string name, string csv)
        {
            var t = new LookupTable { Name = name ?? "" };
            var lines = LookupCsv.Parse(csv);
            // An empty CSV still produces one blank column, so the table always has the leading
            // column.
            if (lines.Count == 0) { t.Columns.Add(new ColumnHeader()); return t; }
            t.Columns = lines[0].Select(ColumnHeader.Parse).ToList();
            for (int r = 1; r < lines.Count; r++)
                t.Rows.Add(Fit(lines[r], t.Columns.Count).ToList());
            return t;
        }

        /// <summary>Новая таблица: ведущий столбец и один столбец длины в миллиметрах.</summary>
        public static LookupTable NewEmpty(string name) => new LookupTable
        {
            Name    = name,
            Source  = "создана здесь",
            Columns = { new ColumnHeader(), new ColumnHeader { Name = "Значение", Spec = "length", Unit = "millimeters" } },
            Rows    = { new List<string> { "Строка 1", "0" } },
        };

        /// <summary>
        /// The saved snapshot is copied too, so the copy reports the same dirty state as the
        /// source.
        /// </summary>
        public LookupTable Copy() => new LookupTable
        {
            Name = Name, OriginalName = OriginalName, Deleted = Deleted,
            Source = Source, _saved = _saved,
            Columns = Columns.Select(c => c.Copy()).ToList(),
            Rows    = Rows.Select(r => new List<string>(r)).ToList(),
        };

        public string Cell(int row, int col)
        {
            if (row < 0 || row >= Rows.Count) return "";
            var r = Rows[row];
            return col >= 0 && col < r.Count ? (r[col] ?? "") : "";
        }

        // -------- структура --------

        public int InsertRow(int at) { var nr = Enumerable.Repeat("", Columns.Count).ToList(); at = Math.Max(0, Math.Min(at, Rows.Count)); Rows.Insert(at, nr); return at; }
        public void RemoveRow(int index) { if (index >= 0 && index < Rows.Count) Rows.RemoveAt(index); }

        /// <summary>Новый столбец встаёт не раньше второго: первый — ключ.</summary>
        public int InsertColumn(int at, ColumnHeader header)
        {
            // The position is clamped to the range 1..Count. With 3 columns, asking for at = 0
            // gives 1, and at = 9 gives 3.
            at = Math.Max(1, Math.Min(at, Columns.Count));
            Columns.Insert(at, header ?? new ColumnHeader());
            // Rows shorter than the insert position are padded first, so the new empty cell lands
            // in the right column.
            foreach (var r in Rows) { while (r.Count < at) r.Add(""); r.Insert(at, ""); }
            return at;
        }

        public bool RemoveColumn(int index)
        {
            if (index <= 0 || index >= Columns.Count) return false;     // ведущий столбец — ключ, его не убирают
            Columns.RemoveAt(index);
            foreach (var r in Rows) if (index < r.Count) r.RemoveAt(index);
            return true;
        }

        public bool MoveColumn(int index, int delta)
        {
            int to = index + delta;
            // Column 0 is the key and can neither move nor be swapped with another column. A move
            // that would go past either end is refused.
            if (index <= 0 || index >= Columns.Count || to <= 0 || to >= Columns.Count) return false;
            var h = Columns[index]; Columns.RemoveAt(index); Columns.Insert(to, h);
            foreach (var r in Rows)
            {
                while (r.Count < Columns.Count) r.Add("");
                var v = r[index]; r.RemoveAt(index); r.Insert(to, v);
            }
            return true;
        }

        /// <summary>
        /// Сортировка строк по столбцу. Числовой ли столбец — решает заголовок: значения
        /// такого столбца сравниваются как числа, нечисловые уходят в конец. Иначе —
        /// сравнение строк в текущей культуре. Равные строки сохраняют исходный порядок.
        /// </summary>
        public void SortBy(int col, bool ascending)
        {
            if (col < 0 || col >= Columns.Count) return;
            bool numeric = Columns[col].Numeric;
            Func<List<string>, string> val = r => col < r.Count ? (r[col] ?? "") : "";

            int Compare(List<string> a, List<string> b)
            {
                var x = val(a); var y = val(b);
                if (numeric)
                {
                    double nx, ny;
                    bool xn = LookupValidation.TryNumber(x, out nx);
                    bool yn = LookupValidation.TryNumber(y, out ny);
                    if (xn && yn) return nx.CompareTo(ny);
                    // Numbers come before non-numeric values when ascending. Because the whole
                    // result is negated for descending, non-numeric values come first in that
                    // case.
                    if (xn) return -1;
                    if (yn) return 1;
                }
                return string.Compare(x, y, StringComparison.CurrentCulture);
            }

            // List.Sort неустойчива — равные строки держим по исходному индексу.
            var tagged = Rows.Select((r, i) => new { r, i }).ToList();
            // The original index breaks ties and is never negated, so equal rows keep their order
            // in both directions.
            tagged.Sort((a, b) => { var c = Compare(a.r, b.r); if (!ascending) c = -c; return c != 0 ? c : a.i.CompareTo(b.i); });
            Rows = tagged.Select(x => x.r).ToList();
        }

        /// <summary>Привести строки к числу столбцов (после перестановок и ручных правок сырого вида).</summary>
        public void Normalize()
        {
            foreach (var r in Rows)
            {
                while (r.Count < Columns.Count) r.Add("");
                while (r.Count > Columns.Count) r.RemoveAt(r.Count - 1);
            }
        }

        static IEnumerable<string> Fit(IEnumerable<string> row, int width)
        {
            var list = row as IList<string> ?? row.ToList();
            // Missing cells and null cells both become "", and cells past the width are dropped.
            for (int i = 0; i < width; i++) yield return i < list.Count ? (list[i] ?? "") : "";
        }
    }

    public class UsageRef
    {
        public string Param = "";
        public string Formula = "";
        public string Table = "";
        public string Via = "";
    }
}
