using System;

namespace Brasanix.Module.Formula.Engine
{
    /// <summary>Ошибка разбора формулы. <see cref="Pos"/> и <see cref="Len"/> указывают в текст,
    /// чтобы подсветить причину, а не просто сказать «формула не читается».</summary>
    public class FormulaError : System.Exception
    {
        /// <summary>Без Revit формулу проверить нельзя; это не ошибка самой формулы.</summary>
        public bool Blind;
        public int Pos;
        public int Len;
        public FormulaError(string message, int pos, int len = 1) : base(message)
        {
            Pos = pos;
            // Length is at least 1 so the highlight is never empty, even for an error at the very
            // end of the text.
            Len = System.Math.Max(1, len);
        }
    }

    /// <summary>
    /// Результат вычисления формулы вместе с его типом. Тип важнее числа: параметр
    /// «Да/Нет» принимает только условие, параметр длины — только длину.
    /// </summary>
    public class Val
    {
        /// <summary>
        /// Num holds the value for numbers and for conditions; Truth treats any non-zero value as
        /// true.
        /// </summary>
        public double Num;
        /// <summary>Размерность результата — та, по которой идёт метка типа.</summary>
        public Dim D;
        /// <summary>Ранг: 0 — число без единиц, 1 — длина или угол, 2 — площадь.</summary>
        public int Rank;
        /// <summary>Число записано без единицы.</summary>
        public bool Bare;
        /// <summary>Сравнение или логическая формула — только для параметров «Да/Нет».</summary>
        public bool IsBool;
        /// <summary>Текстовый результат.</summary>
        public bool IsText;
        public string Str;
        /// <summary>Истинность для условий: ненулевое значение.</summary>
        public bool Truth { get { return Num != 0; } }
    }

}
