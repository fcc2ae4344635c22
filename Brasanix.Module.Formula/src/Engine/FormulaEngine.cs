/*
 * Evaluates family parameter formulas for one type index and formats the results. FormulaLexer
 * scans the text, and a recursive-descent parser runs from ParseCmp down through add, multiply,
 * unary, power, atom and call. Each value is a Val carrying a dimension and a rank, so lengths,
 * angles and areas combine only by unit rules. A parameter reference re-enters ValueOf, which
 * caches results and errors per type and name in _memo and tracks the current chain of names to
 * catch cycles. Stored and unit-suffixed values are in internal units, while bare numbers take
 * document units only through Align, Promote or Format.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Brasanix.Core;

namespace Brasanix.Module.Formula.Engine
{
    /// <summary>Движок формул целиком — значений никаких мутаций нет, всё считается на лету.</summary>
    public class FormulaEngine
    {
        /// <summary>
        /// When formulaOf is null, the fallback reads _snap at call time and gives "" for a
        /// parameter the snapshot does not know or whose Formula is null.
        /// </summary>
        public FormulaEngine(FamilySnapshot snap, Func<string, string> formulaOf)
        {
            _snap = snap;
            _formulaOf = formulaOf ?? (n => _snap.Find(n)?.Formula ?? "");
        }

        readonly FamilySnapshot _snap;
        readonly Func<string, string> _formulaOf;

        /// <summary>Кэш значений на тип — уже посчитанное больше не считается.</summary>
        readonly Dictionary<string, object> _memo = new Dictionary<string, object>(StringComparer.Ordinal);

        /// <summary>Таблицы выбора семейства — формула в кавычках просит их столбец.</summary>
        public List<SizeTable> Tables = new List<SizeTable>();

        public FamilySnapshot Snapshot { get => _snap; }

        /// <summary>
        /// A custom delegate may return null, so this public accessor normalises it to "". Resolve
        /// calls the delegate directly and relies on IsNullOrWhiteSpace instead.
        /// </summary>
        public string FormulaOf(string name) => _formulaOf(name) ?? "";

        /// <summary>Значение параметра в текущем типе; формулы других параметров раскрываются 
        /// здесь же.</summary>
        public Val ValueOf(string name, int typeIndex)
            => ValueOf(name, typeIndex, new HashSet<string>(StringComparer.Ordinal));

        Val ValueOf(string name, int typeIndex, HashSet<string> stack)
        {
            // The \x1 separator keeps keys from colliding: type 1 with name "2x" becomes "1\x12x",
            // which differs from type 12 with name "x". Nothing evicts entries until Forget is
            // called, so a change to formulas or stored values needs Forget first.
            var key = typeIndex + "\x1" + name;
            if (_memo.TryGetValue(key, out var hit))
            {
                // A cached failure is rethrown as a fresh FormulaError that copies message,
                // position, length and Blind. Every later reference to a broken parameter
                // therefore fails the same way without re-evaluating it.
                if (hit is FormulaError err) throw new FormulaError(err.Message, err.Pos, err.Len) { Blind = err.Blind };
                return (Val)hit;
            }
            try
            {
                var v = Resolve(name, typeIndex, stack);
                _memo[key] = v;
                return v;
            }
            catch (FormulaError ex) { _memo[key] = ex; throw; }
        }

        Val Resolve(string name, int typeIndex, HashSet<string> stack)
        {
            // An unknown name fails before its formula is read. A parameter with a blank formula
            // returns its stored value and is never added to the chain.
            var p = _snap.Find(name);
            if (p == null) throw new FormulaError("Параметра «" + name + "» в семействе нет", 0, 1);
            var f = _formulaOf(name);
            if (string.IsNullOrWhiteSpace(f)) return Stored(p, typeIndex);
            // Cycle trace for A = B + 1 and B = A * 2: ValueOf(A) adds A and evaluates B. B then
            // adds B and references A, which has no memo entry yet, so Add fails here.
            if (!stack.Add(name)) throw new FormulaError("Круговая ссылка через «" + name + "»", 0, 1);
            // Removing the name in finally keeps the set equal to the current chain, even when
            // evaluation throws.
            try { return Eval(f, typeIndex, stack); }
            finally { stack.Remove(name); }
        }

        /// <summary>Сбрасывает кэш посчитанных значений.</summary>
        public void Forget() => _memo.Clear();

        /// <summary>Значение в SI-единицах из хранилища проекта; тип — тот, что у самого параметра.</summary>
        public Val Stored(ParamInfo p, int typeIndex)
        {
            // Missing Values or an out-of-range typeIndex yields null, which becomes "" for text
            // kinds and 0 for numeric kinds.
            var o = p.Values != null && typeIndex >= 0 && typeIndex < p.Values.Length ? p.Values[typeIndex] : null;
            switch (p.Kind)
            {
                case BrasanixParamKind.Text:
                    return new Val { IsText = true, Str = o as string ?? "" };
                case BrasanixParamKind.YesNo:
                    // Any non-zero stored number counts as true and is normalised to 1.
                    return new Val { IsBool = true, Num = ToDouble(o) == 0 ? 0 : 1 };
                case BrasanixParamKind.Length:
                    return new Val { Num = ToDouble(o), D = Dim.Length, Rank = 1 };
                case BrasanixParamKind.Angle:
                    return new Val { Num = ToDouble(o), D = Dim.Angle, Rank = 1 };
                case BrasanixParamKind.Area:
                    // Area is length with rank 2, so Width * Height has the same dimension as an
                    // Area parameter.
                    return new Val { Num = ToDouble(o), D = Dim.Length, Rank = 2 };
                case BrasanixParamKind.Choice:
                    // Choice values read as text here, but ParseAtom rejects references to them,
                    // so they only surface through direct ValueOf or Display calls.
                    return new Val { IsText = true, Str = o as string ?? "" };
                default:
                    return new Val { Num = ToDouble(o) };
            }
        }

        /// <summary>
        /// Only boxed double, int and long convert; every other object, including numeric strings,
        /// becomes 0.
        /// </summary>
        static double ToDouble(object o) => o is double d ? d : o is int i ? i : o is long l ? l : 0;

        /// <summary>Вычисляет текст формулы для заданного типа.</summary>
        public Val Eval(string formula, int typeIndex)
            => Eval(formula, typeIndex, new HashSet<string>(StringComparer.Ordinal));

        Val Eval(string formula, int typeIndex, HashSet<string> stack)
        {
            // The lexer gets the snapshot so it can mark parameter names. Space tokens are dropped
            // here, so the parser never has to skip them.
            var toks = FormulaLexer.Scan(formula, _snap).Where(t => t.Kind != TokKind.Space).ToList();
            // A formula made only of whitespace also lands here, because all of its tokens were
            // filtered out.
            if (toks.Count == 0) throw new FormulaError("Формула пуста", 0, 1);
            var p = new State { Toks = toks, TypeIndex = typeIndex, Stack = stack };
            var v = ParseCmp(p);
            // Anything left after a complete expression is an error, for example the second number
            // in "1 2".
            if (p.Pos < toks.Count)
            {
                var t = toks[p.Pos];
                throw new FormulaError("Лишнее в формуле: «" + t.Text + "»", t.Start, t.Length);
            }
            return v;
        }

        // ------------------------------- вызовы -------------------------------

        Val Lookup(List<Val> args, Tok name)
        {
            // The argument layout is table, column name, default value, then one or more keys.
            // FuncFact arity -1 means the count is checked here rather than in ParseCall.
            if (args.Count < 4)
                throw new FormulaError("У size_lookup четыре аргумента и больше: таблица, столбец в кавычках, значение по умолчанию и хотя бы один ключ", name.Start, name.Length);
            if (!args[0].IsText)
                throw new FormulaError("Первым аргументом size_lookup идёт имя таблицы — голым текстом или текстовым параметром, в котором это имя лежит", name.Start, name.Length);
            if (!args[1].IsText)
                throw new FormulaError("Имя столбца пишется в кавычках: \"Высота полотна\"", name.Start, name.Length);
            // Table and column names match case-insensitively under the current culture.
            var table = Tables.FirstOrDefault(t => string.Equals(t.Name, args[0].Str, StringComparison.CurrentCultureIgnoreCase));
            if (table == null)
                throw new FormulaError(Tables.Count == 0 ? "Таблиц выбора в семействе не нашлось — а формула зовёт «" 
                                       + args[0].Str + "»" : "Таблицы «" + args[0].Str + "» в семействе нет. Есть: "
                                       + string.Join(", ", Tables.Select(t => t.Name).Take(6)), name.Start, name.Length);
            // Keys are positional: key k is compared with column k in table order, not with a
            // named key column.
            var cols = table.Values.ToList();
            var col = cols.FirstOrDefault(c => string.Equals(c.Name, args[1].Str, StringComparison.CurrentCultureIgnoreCase));
            if (col == null)
                throw new FormulaError("В таблице «" + table.Name + "» нет столбца «" + args[1].Str + "»", name.Start, name.Length);
            var keys = args.Skip(3).ToList();
            if (keys.Count > cols.Count)
                throw new FormulaError("Ключей больше, чем столбцов в таблице: " + keys.Count + " против " + cols.Count, name.Start, name.Length);
            // The first row whose cells match every key wins. ElementAtOrDefault gives null when a
            // column holds fewer values than Rows.
            for (int r = 0; r < table.Rows; r++)
            {
                bool ok = true;
                for (int k = 0; k < keys.Count && ok; k++)
                    ok = SameCell(cols[k].Values.ElementAtOrDefault(r), keys[k], cols[k].Unit);
                if (ok) return Cell(col, r, args[2]);
            }
            // When no row matches, the default argument is returned as evaluated, without
            // conversion to the result column's unit.
            return args[2];
        }

        /// <summary>Ячейка таблицы переводится в SI и получает свой тип — длину там 
        /// можно прибавить, числом не станет.</summary>
        Val Cell(SizeColumn column, int row, Val fallback)
        {
            // An empty result cell falls back to the default argument. A non-numeric cell comes
            // back as text. Numbers accept a comma or a dot, so "2,5" parses as 2.5.
            var raw = (column.Values.ElementAtOrDefault(row) ?? string.Empty).Trim();
            if (raw.Length == 0) return fallback;
            if (!double.TryParse(raw.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var n))
                return new Val { IsText = true, Str = raw };
            return WithUnit(n, column.Unit);
        }

        Val WithUnit(double number, string unit)
        {
            // A unit found in the snapshot's UnitSuffixes scales the number into internal units as
            // a rank-1 value. For example, 600 with factor f gives Num = 600·f. An empty or
            // unknown unit leaves a bare number for Align to interpret.
            if (!string.IsNullOrEmpty(unit) && _snap != null && _snap.UnitSuffixes != null
                && _snap.UnitSuffixes.TryGetValue(unit, out var u))
                return new Val { Num = number * u.Factor, D = u.Dim, Rank = 1 };
            return new Val { Num = number, Bare = true };
        }

        /// <summary>Ключ сравнивается с ячейкой таблицы численно — «600» и «600.0» в 
        /// поиске равны, даже если в колонке и с единицами.</summary>
        bool SameCell(string cell, Val key, string unit)
        {
            // A non-numeric cell matches only a text key, compared case-insensitively after
            // trimming.
            if (!double.TryParse((cell ?? string.Empty).Trim().Replace(',', '.'),
                    NumberStyles.Float, CultureInfo.InvariantCulture, out var n))
                return key.IsText && string.Equals((cell ?? string.Empty).Trim(), key.Str, StringComparison.CurrentCultureIgnoreCase);
            var cellVal = WithUnit(n, unit);
            // A bare key is read in the column's unit, so key 600 matches cell "600.0" in the same
            // column. Align then promotes a still-bare side to the other side's dimension, and the
            // comparison uses an absolute tolerance of 1e-9 in internal units.
            var keyVal = key.Bare ? WithUnit(key.Num, unit) : key;
            Align(ref cellVal, ref keyVal, null);
            // A numeric cell is compared with the key's number even when the key is text, because
            // text keys hold Num 0.
            return Math.Abs(cellVal.Num - keyVal.Num) < 1e-9;
        }

        // ----------------------------- грамматика -----------------------------

        Val ParseCmp(State p)
        {
            var left = ParseAdd(p);
            var op = p.Peek;
            // Only one comparison is parsed, so "a < b < c" stops at the second "<" and Eval
            // reports it as extra input.
            if (op != null && op.Kind == TokKind.Op && (op.Text == "<" || op.Text == ">" || op.Text == "="))
            {
                p.Next();
                var right = ParseAdd(p);
                // Alignment runs first, so in "Width > 100" the 100 is read in document length
                // units before comparing.
                Align(ref left, ref right, op);
                if (left.IsText || right.IsText)
                    throw new FormulaError("Текст в Revit сравнивать нельзя — условие должно быть числовым", op.Start, op.Length);
                bool r = op.Text == "<" ? left.Num < right.Num
                       : op.Text == ">" ? left.Num > right.Num
                       : Math.Abs(left.Num - right.Num) < 1e-12;
                return new Val { IsBool = true, Num = r ? 1 : 0 };
            }
            return left;
        }

        Val ParseAdd(State p)
        {
            var left = ParseMul(p);
            while (true)
            {
                var op = p.Peek;
                // The loop makes + and - left-associative: 10 - 3 - 2 evaluates as (10 - 3) - 2 =
                // 5.
                if (op == null || op.Kind != TokKind.Op || (op.Text != "+" && op.Text != "-")) return left;
                p.Next();
                var right = ParseMul(p);
                if (left.IsText || right.IsText)
                    throw new FormulaError("Склейки текста в Revit нет: «+» для строк не работает", op.Start, op.Length);
                if (left.IsBool || right.IsBool)
                    throw new FormulaError("Да/Нет в арифметике не участвует", op.Start, op.Length);
                // Align promotes a bare number only against a rank-1 value. So "Area + 2" fails on
                // rank 2 versus 0, and length + angle fails on dimension.
                Align(ref left, ref right, op);
                if (left.D != right.D || left.Rank != right.Rank)
                    throw new FormulaError("Нельзя складывать " + DimName(left) + " и " + DimName(right), op.Start, op.Length);
                left = new Val
                {
                    Num = op.Text == "+" ? left.Num + right.Num : left.Num - right.Num,
                    D = left.D, Rank = left.Rank, Bare = left.Bare && right.Bare
                };
            }
        }

        Val ParseMul(State p)
        {
            var left = ParseUnary(p);
            while (true)
            {
                var op = p.Peek;
                if (op == null || op.Kind != TokKind.Op || (op.Text != "*" && op.Text != "/")) return left;
                p.Next();
                var right = ParseUnary(p);
                if (left.IsText || right.IsText || left.IsBool || right.IsBool)
                    throw new FormulaError("Умножать и делить можно только числа", op.Start, op.Length);
                // No alignment happens here: in 2 * Width the 2 stays a plain factor. Ranks add,
                // so length * length gives rank 2, the same as Area. The dimension comes from the
                // left operand unless its rank is 0.
                if (op.Text == "*")
                    left = new Val { Num = left.Num * right.Num, Rank = left.Rank + right.Rank,
                        D = left.Rank != 0 ? left.D : right.D, Bare = left.Bare && right.Bare };
                else
                {
                    // Divisors with an absolute value below 1e-15 count as zero.
                    if (Math.Abs(right.Num) < 1e-15) throw new FormulaError("Деление на ноль", op.Start, op.Length);
                    // Ranks subtract: area / length gives a rank-1 length, length / length gives a
                    // dimensionless rank 0, and 1 / length gives rank -1 with the length
                    // dimension.
                    int rank = left.Rank - right.Rank;
                    left = new Val { Num = left.Num / right.Num, Rank = rank,
                        D = rank == 0 ? Dim.None : left.Rank != 0 ? left.D : right.D,
                        Bare = left.Bare && right.Bare };
                }
                // Any rank-0 result, including one from multiplying, loses its dimension so that
                // it compares equal to plain numbers.
                if (left.Rank == 0) left.D = Dim.None;
            }
        }

        Val ParseUnary(State p)
        {
            var t = p.Peek;
            // Unary minus recurses, so "--5" is 5. It also binds looser than ^: "-2^2" parses the
            // power first and gives -4.
            if (t != null && t.Kind == TokKind.Op && t.Text == "-")
            {
                p.Next();
                var v = ParseUnary(p);
                if (v.IsText || v.IsBool) throw new FormulaError("Минус применим только к числу", t.Start, t.Length);
                return new Val { Num = -v.Num, D = v.D, Rank = v.Rank, Bare = v.Bare };
            }
            if (t != null && t.Kind == TokKind.Op && t.Text == "+")
            {
                p.Next();
                return ParseUnary(p);
            }
            return ParsePow(p);
        }

        /// <summary>
        /// The exponent is parsed through ParseUnary, which makes ^ right-associative: 2^3^2 = 2^9
        /// = 512. Negative exponents such as 2^-1 are allowed.
        /// </summary>
        Val ParsePow(State p)
        {
            var b = ParseAtom(p);
            var op = p.Peek;
            if (op != null && op.Kind == TokKind.Op && op.Text == "^")
            {
                p.Next();
                var e = ParseUnary(p);
                if (e.Rank != 0) throw new FormulaError("Показатель степени должен быть числом без единиц", op.Start, op.Length);
                // The new rank is the base rank times the exponent, rounded to an integer. For
                // example, Area^0.5 gives round(2 × 0.5) = 1, a length.
                int rank = (int)Math.Round(b.Rank * e.Num);
                return new Val { Num = Math.Pow(b.Num, e.Num), D = rank == 0 ? Dim.None : b.D, Rank = rank, Bare = b.Bare && e.Bare };
            }
            return b;
        }

        Val ParseAtom(State p)
        {
            // The atom consumes its token first. Running out of tokens reports at EndPos, the end
            // of the last token.
            var t = p.Next();
            if (t == null) throw new FormulaError("Формула обрывается", p.EndPos, 1);
            switch (t.Kind)
            {
                case TokKind.Number:
                    // «4500 мм» = длина.
                    var unit = p.Peek;
                    // A number followed by a unit token becomes a rank-1 value already in internal
                    // units. Without a unit it stays bare, to be read in document units later.
                    if (unit != null && unit.Kind == TokKind.Unit)
                    {
                        p.Next();
                        return new Val { Num = t.Num * unit.UnitFactor, D = unit.UnitDim, Rank = 1 };
                    }
                    return new Val { Num = t.Num, Bare = true };
                case TokKind.Text:
                    // Only the surrounding double quotes are trimmed; the inner text is kept as
                    // written.
                    return new Val { IsText = true, Str = t.Text.Trim('"') };
                case TokKind.Param:
                    if (t.Param == null) throw new FormulaError("Параметр не распознан", t.Start, t.Length);
                    if (t.Param.Kind == BrasanixParamKind.Choice)
                        throw new FormulaError("«" + t.Param.Name + "» — материал или картинка, в формулах не участвует", t.Start, t.Length);
                    // Errors for opaque kinds are flagged Blind, and the flag survives the memo
                    // rethrow in ValueOf.
                    if (BrasanixParamKinds.IsOpaque(t.Param.Kind))
                        throw new FormulaError("«" + t.Param.Name + "» — тип значения, который редактор не считает", t.Start, t.Length) { Blind = true };
                    // The same stack is passed down, so cycles are detected across nested
                    // parameter references.
                    return ValueOf(t.Param.Name, p.TypeIndex, p.Stack);
                case TokKind.Open:
                    // Parentheses may contain a full comparison, so "(a > b)" yields a boolean
                    // atom.
                    var inner = ParseCmp(p);
                    Expect(p, TokKind.Close, ")");
                    return inner;
                case TokKind.Func:
                    return ParseCall(p, t);
                case TokKind.Unknown:
                    // Unknown words are checked in lowercase against FakeFunctions to offer a
                    // replacement; otherwise they are reported as a missing parameter.
                    if (FormulaFacts.FakeFunctions.TryGetValue(t.Text.ToLowerInvariant(), out var fix))
                        throw new FormulaError("Функции «" + t.Text + "» в Revit нет — " + fix, t.Start, t.Length);
                    throw new FormulaError("Параметра «" + t.Text + "» в семействе нет", t.Start, t.Length);
                case TokKind.Op:
                    // An operator in atom position, such as a leading "*", is explained through
                    // FakeOperators when the table has an entry for it.
                    if (FormulaFacts.FakeOperators.TryGetValue(t.Text, out var hint))
                        throw new FormulaError("Оператора «" + t.Text + "» в Revit нет — пишется " + hint, t.Start, t.Length);
                    throw new FormulaError("Оператор «" + t.Text + "» стоит не на месте", t.Start, t.Length);
                default:
                    throw new FormulaError("Не на месте: «" + t.Text + "»", t.Start, t.Length);
            }
        }

        Val ParseCall(State p, Tok name)
        {
            var fn = FormulaFacts.Func(name.Text);
            Expect(p, TokKind.Open, "(");
            var args = new List<Val>();
            // "pi()" ends up with an empty argument list, which satisfies arity 0.
            if (p.Peek != null && p.Peek.Kind == TokKind.Close) p.Next();
            else
            {
                while (true)
                {
                    // Each argument is a full comparison-level expression, so "if(Width > 100, 1,
                    // 2)" parses its condition here.
                    args.Add(ParseCmp(p));
                    var c = p.Peek;
                    if (c == null || c.Kind != TokKind.Comma) break;
                    p.Next();
                }
                Expect(p, TokKind.Close, ")");
            }
            // Arity -1 skips this count check, leaving the function case to validate its own
            // arguments.
            if (fn.Arity >= 0 && args.Count != fn.Arity)
                throw new FormulaError("У «" + fn.Name + "» должно быть " + fn.Arity + " аргумент(а), а не " + args.Count, name.Start, name.Length);

            switch (fn.Name)
            {
                case "if":
                    // Both branches are already evaluated before the condition is tested, so an
                    // error in the unused branch still fails the formula.
                    if (!args[0].IsBool)
                        throw new FormulaError("Первый аргумент if — условие вроде «Ширина > 100 мм»", name.Start, name.Length);
                    var a = args[1]; var b = args[2];
                    // Aligning the branches lets a bare branch take the other's dimension. In
                    // if(c, 0, Width), the 0 becomes a zero length.
                    Align(ref a, ref b, name);
                    return args[0].Truth ? a : b;
                case "and":
                    // and and or accept any number of boolean arguments, while not reads only the
                    // first.
                    RequireBool(args, name);
                    return new Val { IsBool = true, Num = args.All(x => x.Truth) ? 1 : 0 };
                case "or":
                    RequireBool(args, name);
                    return new Val { IsBool = true, Num = args.Any(x => x.Truth) ? 1 : 0 };
                case "not":
                    RequireBool(args, name);
                    return new Val { IsBool = true, Num = args[0].Truth ? 0 : 1 };
                // Keep preserves dimension and bareness. Rounding applies to Num in internal
                // units, not document units.
                case "abs": return Keep(args[0], Math.Abs(args[0].Num));
                // AwayFromZero rounds 2.5 to 3 and -2.5 to -3. roundup and rounddown use Ceiling
                // and Floor, so roundup(-2.5) gives -2.
                case "round": return Keep(args[0], Math.Round(args[0].Num, MidpointRounding.AwayFromZero));
                case "roundup": return Keep(args[0], Math.Ceiling(args[0].Num));
                case "rounddown": return Keep(args[0], Math.Floor(args[0].Num));
                case "exp": Scalar(args[0], name, "exp"); return new Val { Num = Math.Exp(args[0].Num) };
                // log is base 10, while exp uses base e.
                case "log": Scalar(args[0], name, "log"); return new Val { Num = Math.Log10(args[0].Num) };
                // Trig arguments go through AsAngle, and the results are dimensionless.
                case "sin": return new Val { Num = Math.Sin(AsAngle(args[0], name)) };
                case "cos": return new Val { Num = Math.Cos(AsAngle(args[0], name)) };
                case "tan": return new Val { Num = Math.Tan(AsAngle(args[0], name)) };
                // Inverse trig returns a rank-1 angle in the internal units that Math.Asin,
                // Math.Acos and Math.Atan produce.
                case "asin": Scalar(args[0], name, "asin"); return new Val { Num = Math.Asin(args[0].Num), D = Dim.Angle, Rank = 1 };
                case "acos": Scalar(args[0], name, "acos"); return new Val { Num = Math.Acos(args[0].Num), D = Dim.Angle, Rank = 1 };
                case "atan": Scalar(args[0], name, "atan"); return new Val { Num = Math.Atan(args[0].Num), D = Dim.Angle, Rank = 1 };
                case "sqrt":
                {
                    var v = args[0];
                    // Only even ranks have a root: an area gives a length, and a plain number
                    // stays plain. Negative odd ranks fail too, because -1 % 2 is -1.
                    if (v.IsBool || v.IsText || v.Rank % 2 != 0)
                        throw new FormulaError("Под корнем должно быть число или величина в чётной степени", name.Start, name.Length);
                    if (v.Num < 0) throw new FormulaError("Корень из отрицательного", name.Start, name.Length);
                    int rank = v.Rank / 2;
                    return new Val { Num = Math.Sqrt(v.Num), Rank = rank, D = rank == 0 ? Dim.None : v.D };
                }
                case "pi": return new Val { Num = Math.PI };
                case "size_lookup": return Lookup(args, name);
                default:
                    throw new FormulaError("Функция «" + fn.Name + "» не поддержана редактором", name.Start, name.Length);
            }
        }

        static Val Keep(Val v, double num) => new Val { Num = num, D = v.D, Rank = v.Rank, Bare = v.Bare };

        /// <summary>
        /// Every argument must be a boolean; numbers are not treated as truth values here.
        /// </summary>
        static void RequireBool(List<Val> args, Tok at)
        {
            foreach (var a in args) if (!a.IsBool)
                    throw new FormulaError("Аргументы and/or/not — условия, а не числа", at.Start, at.Length);
        }

        /// <summary>
        /// Rejects any dimensioned, boolean or text value for functions that take a plain number.
        /// </summary>
        static void Scalar(Val v, Tok at, string fn)
        {
            if (v.Rank != 0 || v.IsBool || v.IsText)
                throw new FormulaError("Аргумент " + fn + " должен быть числом без единиц", at.Start, at.Length);
        }

        double AsAngle(Val v, Tok at)
        {
            // A rank-1 angle is used as is. A bare number is scaled by the snapshot's
            // AngleToInternal. Any other value, including a plain non-bare number such as pi,
            // fails.
            if (v.D == Dim.Angle && v.Rank == 1) return v.Num;
            if (v.Bare) return v.Num * _snap.AngleToInternal;   // голое — градусы
            throw new FormulaError("Аргумент тригонометрии — угол; голое число считается градусами", at.Start, at.Length);
        }

        /// <summary>Голое число рядом с величиной получает её тип в единицах документа.</summary>
        void Align(ref Val a, ref Val b, Tok at)
        {
            // Only one side is promoted, and only when the other side is a non-bare rank-1
            // quantity. Two bare values, or a bare value next to an area, stay as they are.
            if (a.Bare && !b.Bare && b.Rank == 1) { a = Promote(a, b.D); return; }
            if (b.Bare && !a.Bare && a.Rank == 1) { b = Promote(b, a.D); return; }
        }

        Val Promote(Val v, Dim d)
        {
            // With no dimension to adopt, the value is returned unchanged and stays bare.
            if (d == Dim.None) return v;
            // Every dimension other than length uses the angle factor.
            double f = d == Dim.Length ? _snap.LengthToInternal : _snap.AngleToInternal;
            return new Val { Num = v.Num * f, D = d, Rank = 1 };
        }

        /// <summary>
        /// Builds the wording for error messages; for example, a rank-2 length reads "длину в
        /// степени 2".
        /// </summary>
        static string DimName(Val v) => v.Rank == 0 ? "число"
            : ((v.D == Dim.Length ? "длину" : v.D == Dim.Angle ? "угол" : "число") + (v.Rank != 1 ? " в степени " + v.Rank : ""));

        /// <summary>
        /// Consumes the token only when it matches, so the error points at the offending token or
        /// at the end of the formula.
        /// </summary>
        static void Expect(State p, TokKind kind, string what)
        {
            var t = p.Peek;
            if (t == null) throw new FormulaError("Не хватает «" + what + "»", p.EndPos, 1);
            if (t.Kind != kind) throw new FormulaError("Ожидалось «" + what + "», а стоит «" + t.Text + "»", t.Start, t.Length);
            p.Next();
        }

        // ------------------------------ вывод ------------------------------

        /// <summary>Вывод значения в единицах документа. <c>target</c> — 
        /// редактируемый параметр; тип значения берётся из него, не из числа.</summary>
        public string Format(ParamInfo target, Val v)
        {
            // An empty text value also shows as "—". A YesNo target shows Да/Нет even when the
            // value is numeric, using its truth value.
            if (v == null) return "—";
            if (v.IsText) return string.IsNullOrEmpty(v.Str) ? "—" : v.Str;
            if ((target?.Kind == BrasanixParamKind.YesNo) || v.IsBool) return v.Truth ? "Да" : "Нет";
            double x = v.Num;
            string suffix = "";
            // The target's kind, not the value's dimension, decides the conversion; a null target
            // formats like Other.
            var kind = target != null ? target.Kind : BrasanixParamKind.Other;
            switch (kind)
            {
                case BrasanixParamKind.Length:
                    // Bare values are multiplied and then divided by the same factor, so they
                    // print unchanged. Internal values are divided, so a length of 1.0 with factor
                    // f prints as 1/f.
                    if (v.Bare) x *= _snap.LengthToInternal;
                    x /= _snap.LengthToInternal;
                    suffix = " " + _snap.LengthLabel;
                    break;
                case BrasanixParamKind.Angle:
                    if (v.Bare) x *= _snap.AngleToInternal;
                    x /= _snap.AngleToInternal;
                    // The angle label is appended without a space, unlike the length and area
                    // labels.
                    suffix = _snap.AngleLabel;
                    break;
                case BrasanixParamKind.Area:
                    if (v.Bare) x *= _snap.AreaToInternal;
                    x /= _snap.AreaToInternal;
                    suffix = " " + _snap.AreaLabel;
                    break;
                case BrasanixParamKind.Integer:
                    // Integer targets are rounded to whole numbers for display.
                    x = Math.Round(x); break;
            }
            // Overflow or an invalid result, such as log of a negative number, prints as "—".
            if (double.IsNaN(x) || double.IsInfinity(x)) return "—";
            // Precision shrinks as magnitude grows: 1234.56 gives 1 decimal (1234.6), 12.345 gives
            // 2 (12.35), and 0.012345 gives 4 (0.0123).
            int decimals = kind == BrasanixParamKind.Integer ? 0 : (Math.Abs(x) >= 100 ? 1 : Math.Abs(x) >= 1 ? 2 : 4);
            double rounded = Math.Round(x, decimals);
            // A value that is whole after rounding prints with no decimals. Otherwise "#" drops
            // trailing zeros, so 2.50 prints as "2.5", using the current culture's separator.
            string format = Math.Abs(rounded - Math.Round(rounded)) < 1e-9 ? "0" : "0." + new string('#', decimals);
            return rounded.ToString(format, CultureInfo.CurrentCulture) + suffix;
        }

        /// <summary>Текст для строки: сохранённое значение или вычисленное.</summary>
        public string Display(ParamInfo p, int typeIndex)
        {
            if (p == null) return "—";
            // Opaque kinds are shown as their raw stored string, without evaluation.
            if (BrasanixParamKinds.IsOpaque(p.Kind))
                return (p.Values != null && typeIndex >= 0 && typeIndex < p.Values.Length ? p.Values[typeIndex] : null) as string ?? "—";
            // Any exception, not only FormulaError, collapses to "—" so that a single bad
            // parameter cannot break the row display.
            try { return Format(p, ValueOf(p.Name, typeIndex)); }
            catch { return "—"; }
        }

        /// <summary>
        /// Parser cursor shared by every grammar method for one Eval call. Pos only advances
        /// through Next, and TypeIndex and Stack are carried into parameter lookups.
        /// </summary>
        sealed class State
        {
            public List<Tok> Toks;
            public int Pos;
            public int TypeIndex;
            public HashSet<string> Stack;
            public Tok Peek => Pos < Toks.Count ? Toks[Pos] : null;
            public Tok Next() => Pos < Toks.Count ? Toks[Pos++] : null;
            /// <summary>
            /// End offset of the last token, used to place errors about a formula that ends too
            /// early; 0 when there are no tokens.
            /// </summary>
            public int EndPos => Toks.Count > 0 ? Toks[Toks.Count - 1].Start + Toks[Toks.Count - 1].Length : 0;
        }
    }
}
