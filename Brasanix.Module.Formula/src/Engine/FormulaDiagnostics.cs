/*
 * Checks a formula draft typed in the editor before it is written to the family, and returns a
 * Diag with a kind, title, message, the matching Revit message, a highlight span and sometimes a
 * ready replacement text. Check runs its guards in a fixed order and the first one that fails
 * wins: target state, then purely textual checks, then a cycle search, then evaluation through
 * FormulaEngine for one type, then a check of the result's type. All helpers share only the
 * FamilySnapshot and FormulaLexer. Dependents and CyclePath are public and take a formula lookup
 * delegate, so callers can substitute a draft for a stored formula.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Brasanix.Module.Formula.Engine
{
    /// <summary>
    /// Проверка формулы редактора до записи, без Revit.
    ///
    /// Revit при записи проверяет синтаксис, но о том, что результат не подходит типу
    /// параметра, внятно не говорит. Поэтому о типе говорим здесь, до записи.
    /// </summary>
    public static class FormulaDiagnostics
    {
        /// <summary>
        /// These three texts go into Diag.Revit so the user can match each problem to the message
        /// Revit shows for it.
        /// </summary>
        private const string RevitSyntax = "«It is an invalid formula string.»";
        private const string RevitFailed = "«Formula setting failed.»";
        private const string RevitNoFormula = "«This parameter cannot be assigned a formula.»";

        /// <summary>
        /// A null draft is treated as empty and the draft is trimmed. typeIndex is passed to
        /// engine.Eval to choose which type's values are used. engine is dereferenced only after
        /// the target and empty-draft guards, so it may be null when those guards return first.
        /// </summary>
        public static Diag Check(ParamInfo target, string draft, FormulaEngine engine, int typeIndex)
        {
            string f = (draft ?? "").Trim();
            if (target == null)
                return new Diag { Kind = DiagKind.Plain, Text = "Параметр не выбран." };

            // An empty draft is not an error: it returns Plain, and the text depends on whether
            // the parameter could take a formula at all.
            if (string.IsNullOrEmpty(f))
                return new Diag
                {
                    Kind = DiagKind.Plain,
                    Text = target.CanAssignFormula
                        ? "Формулы нет — значение задаётся в каждом типе вручную. Начни набирать имя параметра или возьми функцию справа."
                        : "Этот параметр формулу не принимает: у материалов, изображений и ссылок её не бывает.",
                };

            // CanAssignFormula is tested before IsReporting, so a parameter that fails both checks
            // gets the "no formula" message.
            if (!target.CanAssignFormula)
                return new Diag
                {
                    Kind = DiagKind.Error,
                    Title = "Параметр не принимает формулу",
                    Text = "У «" + target.Name + "» формулы быть не может: так устроены параметры материалов, изображений, ссылок и кода по классификатору.",
                    Revit = RevitNoFormula,
                };

            if (target.IsReporting)
                return new Diag
                {
                    Kind = DiagKind.Error,
                    Title = "Отчётный параметр",
                    Text = "«" + target.Name + "» отчётный: значение он получает из модели и формулой задан быть не может.",
                    Revit = RevitNoFormula,
                };

            // --- Разбор: здесь почти всё, что Revit судит без объяснений.
            Diag bad;
            // The textual checks run before evaluation so that a message can point at its cause
            // instead of at a generic evaluation failure. Each returns null when it finds nothing,
            // and the chain stops at the first non-null result.
            if ((bad = Brackets(f)) != null) return bad;
            if ((bad = Separators(f)) != null) return bad;
            if ((bad = FakeOperator(f)) != null) return bad;
            if ((bad = UnknownName(f, engine.Snapshot)) != null) return bad;
            if ((bad = InstanceInType(target, f, engine.Snapshot)) != null) return bad;

            // The cycle is looked for in the stored formulas from engine.FormulaOf, with the draft
            // standing in for the target's own formula, starting from the target's name, before
            // evaluation, so the message can show the whole chain.
            List<string> cycle = CyclePath(target.Name, engine.Snapshot, n => n == target.Name ? f : engine.FormulaOf(n));
            // For example, with the draft "B + 1" for A and B's stored formula "A * 2", the chain
            // is A → B → A.
            if (cycle != null)
                return new Diag
                {
                    Kind = DiagKind.Error,
                    Title = "Круговая ссылка",
                    Text = "Параметр в итоге зависит от себя: " + string.Join(" → ", cycle) + ". Revit не сможет посчитать ни один тип.",
                    Revit = RevitFailed,
                };

            Val v;
            // Eval may throw FormulaError, which carries a position and a Blind flag, or any other
            // exception; both are caught below.
            try { v = engine.Eval(f, typeIndex); }
            catch (FormulaError ex)
            {
                // A Blind error means the engine cannot evaluate the formula, not that the formula
                // is wrong, so it returns Plain instead of Error and does not block the user.
                if (ex.Blind)
                    return new Diag { Kind = DiagKind.Plain, Text = "Проверить не могу: " + ex.Message + ". Revit такую формулу посчитать может — проверяй применением." };
                // Pos and Len are copied from the exception so the editor can highlight the place
                // where evaluation failed.
                return new Diag
                {
                    Kind = DiagKind.Error,
                    Title = "Формула не считается",
                    Text = ex.Message + ".",
                    // Деление на ноль и круговая ссылка — не ошибка синтаксиса: формулу
                    // Revit прочитает, но задать её не сможет.
                    Revit = ex.Message.IndexOf("ноль", System.StringComparison.OrdinalIgnoreCase) >= 0
                         || ex.Message.IndexOf("Круговая", System.StringComparison.OrdinalIgnoreCase) >= 0
                        ? RevitFailed
                        : RevitSyntax,
                    Pos = ex.Pos, Len = ex.Len,
                };
            }
            catch (System.Exception ex)
            {
                // Any other exception is reported as a syntax error with no highlight span, so Pos
                // and Len keep their default values.
                return new Diag { Kind = DiagKind.Error, Title = "Формула не считается", Text = ex.Message, Revit = RevitSyntax };
            }

            // --- Тип: единственная вещь, про которую Revit молчит до записи.
            Diag mismatch = TypeMismatch(target, v);
            // The type check needs the evaluated Val, so it can run only after Eval has succeeded.
            if (mismatch != null) return mismatch;

            // --- Что дальше сделает Revit: о нём лучше сказать здесь, до записи.
            var refs = FormulaLexer.Refs(f, engine.Snapshot);
            // At most four referenced names are listed. For example, six references give four
            // names followed by " и ещё 2".
            string tail = refs.Count > 0
                ? "Использует " + refs.Count + ": " + string.Join(", ", refs.Take(4))
                  + (refs.Count > 4 ? " и ещё " + (refs.Count - 4) : "")
                : "Считается по числам, без ссылок на параметры";

            // The bare-number note applies only to Length, Angle and Area targets. The unit labels
            // come from the snapshot, and angles are always described as degrees.
            if (HasBareNumber(f, engine.Snapshot) && target.Kind == Brasanix.Core.BrasanixParamKind.Length)
                tail += ". Голые числа Revit допишет как «" + engine.Snapshot.LengthLabel + "»";
            else if (HasBareNumber(f, engine.Snapshot) && target.Kind == Brasanix.Core.BrasanixParamKind.Angle)
                tail += ". Голые числа Revit считает градусами";
            else if (HasBareNumber(f, engine.Snapshot) && target.Kind == Brasanix.Core.BrasanixParamKind.Area)
                tail += ". Голые числа Revit считает в «" + engine.Snapshot.AreaLabel + "»";

            // Units joins the kind name with the unit label using " · " only when UnitOf returns a
            // non-empty label, as it does for Length, Angle and Area.
            return new Diag
            {
                Kind = DiagKind.Ok,
                Text = "Формула читается. " + tail + ".",
                Units = FormulaFacts.KindName(target.Kind) + (string.IsNullOrEmpty(UnitOf(target, engine)) ? "" : " · " + UnitOf(target, engine)),
            };
        }

        /// <summary>
        /// Параметр экземпляра в формуле у ПАРАМЕТРА ТИПА: у каждого экземпляра своё
        /// значение, у типа оно одно, и Revit такую формулу не записывает. Проверяется
        /// только прямая ссылка из формулы.
        /// </summary>
        private static Diag InstanceInType(ParamInfo target, string f, FamilySnapshot snap)
        {
            // An instance target may reference anything, so this check applies only to type
            // parameters. Names that snap.Find does not resolve come back as null and are filtered
            // out.
            if (target.IsInstance) return null;
            var named = FormulaLexer.Refs(f, snap)
                .Select(snap.Find)
                .Where(p => p != null && p.IsInstance)
                .Select(p => p.Name)
                .ToList();
            // The title switches between singular and plural by count, and the text names at most
            // four instance parameters.
            if (named.Count == 0) return null;
            return new Diag
            {
                Kind = DiagKind.Error,
                Title = named.Count == 1 ? "Параметр экземпляра в формуле типа" : "Параметры экземпляра в формуле типа",
                Text = "«" + target.Name + "» — параметр типа, а " + string.Join(", ", named.Take(4))
                     + (named.Count == 1 ? " — параметр экземпляра" : " — параметры экземпляра")
                     + ". У каждого экземпляра своё значение, у типа оно одно на все — Revit такую формулу не возьмёт. "
                     + "Либо сделайте «" + target.Name + "» экземплярным, либо ссылайтесь на типовой параметр.",
                Revit = RevitFailed,
            };
        }

        /// <summary>
        /// Only Length, Angle and Area have a unit label. Every other kind returns an empty string,
        /// which Check uses to leave out the " · " separator.
        /// </summary>
        private static string UnitOf(ParamInfo p, FormulaEngine e)
        {
            switch (p.Kind)
            {
                case Brasanix.Core.BrasanixParamKind.Length: return e.Snapshot.LengthLabel;
                case Brasanix.Core.BrasanixParamKind.Angle: return e.Snapshot.AngleLabel;
                case Brasanix.Core.BrasanixParamKind.Area: return e.Snapshot.AreaLabel;
            }
            return "";
        }

        // ---------- Скобки, разделители, лишнее ----------

        private static Diag Brackets(string f)
        {
            // A double quote toggles inS, so brackets inside string literals are ignored. first
            // records the index of the ')' that first drives depth below zero and is used only for
            // the highlight.
            int depth = 0, first = -1; bool inS = false;
            for (int i = 0; i < f.Length; i++)
            {
                if (f[i] == '"') inS = !inS;
                if (inS) continue;
                if (f[i] == '(') depth++;
                if (f[i] == ')') { depth--; if (depth < 0 && first < 0) first = i; }
            }
            // The final balance alone chooses the message. When it is positive, the fix appends
            // that many ')' at the end, and Pos = f.Length points just past the text. For example,
            // "if(a > 1, (2" has balance 2, so "))" is appended.
            if (depth > 0)
                return new Diag
                {
                    Kind = DiagKind.Error,
                    Title = "Не закрыта скобка",
                    Text = "Открытых скобок больше, чем закрытых, на " + depth + ". Revit такую формулу не примет и объяснять, где именно, не станет.",
                    Revit = RevitSyntax,
                    FixLabel = "Закрыть скобки", FixText = f + new string(')', depth),
                    Pos = f.Length, Len = 1,
                };
            // Math.Max guards the highlight position: first is −1 only when depth never went
            // negative during the scan.
            if (depth < 0)
                return new Diag
                {
                    Kind = DiagKind.Error,
                    Title = "Лишняя закрывающая скобка",
                    Text = "Закрывающих скобок больше, чем открытых. Проверь, где кончается вложенный if.",
                    Revit = RevitSyntax,
                    Pos = System.Math.Max(0, first), Len = 1,
                };
            return null;
        }

        /// <summary>
        /// Depth counts '(' minus ')' in the prefix before index i and does not skip quoted text.
        /// </summary>
        private static Diag Separators(string f)
        {
            // Only a comma between two digits outside brackets counts as decimal: inside a call it
            // may part arguments, so "if(a > 2,1,0)" is left alone while "1,5" is flagged.
            int Depth(int i) => f.Take(i).Count(c => c == '(') - f.Take(i).Count(c => c == ')');
            // Regex matches do not overlap, so in "1,2,3" only "1,2" matches, and the fix gives
            // "1.2,3". Pos = m.Index + 1 points at the comma itself.
            var m = Regex.Matches(f, @"\d,\d").Cast<Match>().FirstOrDefault(x => Depth(x.Index) == 0);
            if (m != null)
                return new Diag
                {
                    Kind = DiagKind.Error,
                    Title = "Десятичная запятая",
                    Text = "В формулах Revit дробная часть отделяется точкой, а запятая разделяет аргументы. «1,5» он прочитает как два аргумента.",
                    Revit = RevitSyntax,
                    FixLabel = "Заменить на точку", FixText = Regex.Replace(f, @"\d,\d", x => Depth(x.Index) == 0 ? x.Value.Replace(',', '.') : x.Value),
                    Pos = m.Index + 1, Len = 1,
                };
            // A semicolon anywhere in the draft is flagged, even inside quotes, and the fix
            // replaces every semicolon with a comma.
            int sc = f.IndexOf(';');
            if (sc >= 0)
                return new Diag
                {
                    Kind = DiagKind.Error,
                    Title = "Точка с запятой",
                    Text = "Аргументы функций разделяются запятой. Точку с запятой показывает интерфейс Revit, но в саму формулу она не записывается.",
                    Revit = RevitSyntax, FixLabel = "Заменить на запятую", FixText = f.Replace(';', ','),
                    Pos = sc, Len = 1,
                };
            return null;
        }

        /// <summary>
        /// Keys of FormulaFacts.FakeOperators are tried in the dictionary's enumeration order, and
        /// the first key found in the draft is reported. Its value is the suggested rewrite shown
        /// in the text.
        /// </summary>
        private static Diag FakeOperator(string f)
        {
            foreach (var kv in FormulaFacts.FakeOperators)
            {
                int i = f.IndexOf(kv.Key, System.StringComparison.Ordinal);
                if (i < 0) continue;
                var d = new Diag
                {
                    Kind = DiagKind.Error,
                    Title = "Оператора «" + kv.Key + "» в Revit нет",
                    Text = "Из сравнений Revit понимает только «<», «>» и «=». Всё остальное пишется через not: " + kv.Value + ".",
                    Revit = RevitSyntax, Pos = i, Len = kv.Key.Length,
                };
                // Если вся формула — одно сравнение A ⊙ B, предложить его же через not.
                if (kv.Key == ">=" || kv.Key == "<=" || kv.Key == "<>" || kv.Key == "!=")
                {
                    // A fix is offered only when the operator splits the draft into exactly two
                    // non-empty, bracket-balanced sides. For example, "Ширина >= 100 мм" becomes
                    // "not(Ширина < 100 мм)". "if(a >= b, 1, 0)" splits into "if(a" and "b, 1,
                    // 0)", which are unbalanced, so no fix is offered.
                    var parts = f.Split(new[] { kv.Key }, System.StringSplitOptions.None);
                    if (parts.Length == 2 && parts[0].Trim().Length > 0 && parts[1].Trim().Length > 0
                        && Balanced(parts[0]) && Balanced(parts[1]))
                    {
                        // ">=" inverts to "<", "<=" inverts to ">", and both "<>" and "!=" become
                        // "=" inside not(...).
                        string inv = kv.Key == ">=" ? " < " : kv.Key == "<=" ? " > " : " = ";
                        d.FixLabel = "Переписать через not";
                        d.FixText = "not(" + parts[0].Trim() + inv + parts[1].Trim() + ")";
                    }
                }
                return d;
            }
            return null;
        }

        /// <summary>Скобки в части сравнения сбалансированы — только тогда её можно
        /// целиком обернуть в not(...).</summary>
        private static bool Balanced(string s)
        {
            // The function fails as soon as a ')' comes before its matching '('. For example,
            // ")a(" ends at zero but returns false.
            int d = 0;
            foreach (char c in s) { if (c == '(') d++; if (c == ')') d--; if (d < 0) return false; }
            return d == 0;
        }

        // ---------- Имена ----------

        private static Diag UnknownName(string f, FamilySnapshot snap)
        {
            // Only tokens the lexer marks as Unknown are considered, and the first one that is
            // reported ends the scan.
            foreach (var t in FormulaLexer.Scan(f, snap))
            {
                if (t.Kind != TokKind.Unknown) continue;
                // Single non-letter characters other than '_' are skipped, so stray symbols do not
                // produce a "no such parameter" message.
                if (t.Text.Length == 1 && !char.IsLetter(t.Text[0]) && t.Text[0] != '_') continue;

                // Функции, которых в Revit нет, но которые часто пишут по привычке.
                if (FormulaFacts.FakeFunctions.TryGetValue(t.Text.ToLowerInvariant(), out string fix))
                    return new Diag
                    {
                        Kind = DiagKind.Error,
                        Title = "Функции «" + t.Text + "» в Revit нет",
                        Text = "Набор функций у Revit короткий. Замена: " + fix + ".",
                        Revit = RevitSyntax, Pos = t.Start, Len = t.Length,
                    };

                // Nearest returns null when no parameter name is close enough. In that case the
                // message advises picking the name from the list and no fix is offered.
                string near = Nearest(t.Text, snap);
                var d = new Diag
                {
                    Kind = DiagKind.Error,
                    Title = "Параметра «" + t.Text + "» в семействе нет",
                    Text = (near != null
                        ? "Похоже на «" + near + "». Revit сверяет имена буква в букву: регистр и подчёркивания важны."
                        : "Revit сверяет имена буква в букву. Параметр проще вставить кликом из списка слева, чем набирать."),
                    Revit = RevitSyntax, Pos = t.Start, Len = t.Length,
                };
                if (near != null)
                {
                    d.FixLabel = "Заменить на «" + Short(near) + "»";
                    // The unknown token's span is replaced by the suggested name in square
                    // brackets, and the rest of the draft is kept unchanged.
                    d.FixText = f.Substring(0, t.Start) + "[" + near + "]" + f.Substring(t.Start + t.Length);
                }
                return d;
            }
            return null;
        }

        /// <summary>
        /// Names longer than 22 characters are cut to 21 characters plus "…", so a label never
        /// shows more than 22 characters.
        /// </summary>
        private static string Short(string s) => s.Length > 22 ? s.Substring(0, 21) + "…" : s;

        /// <summary>
        /// A case-insensitive prefix match in either direction returns at once, using the first
        /// such parameter in snap.Params order. Otherwise the parameter with the smallest edit
        /// distance wins, ties keep the earlier one, and the result is accepted only when the
        /// distance is at most 3.
        /// </summary>
        private static string Nearest(string word, FamilySnapshot snap)
        {
            string best = null; int bestD = int.MaxValue;
            foreach (var q in snap.Params)
            {
                if (q.Name.StartsWith(word, System.StringComparison.OrdinalIgnoreCase) ||
                    word.StartsWith(q.Name, System.StringComparison.OrdinalIgnoreCase)) return q.Name;
                int d = Distance(word.ToLowerInvariant(), q.Name.ToLowerInvariant(), 4);
                if (d < bestD) { bestD = d; best = q.Name; }
            }
            if (bestD > 3) return null;
            return best;
        }

        /// <summary>
        /// The function computes Levenshtein distance with two rows. When the lengths differ by
        /// more than cap, it returns cap + 1 without computing anything; with cap 4 that is 5,
        /// which Nearest rejects. Otherwise it returns the full distance, for example 1 for "ширна"
        /// and "ширина".
        /// </summary>
        private static int Distance(string a, string b, int cap)
        {
            if (System.Math.Abs(a.Length - b.Length) > cap) return cap + 1;
            var prev = new int[b.Length + 1]; var cur = new int[b.Length + 1];
            for (int j = 0; j <= b.Length; j++) prev[j] = j;
            for (int i = 1; i <= a.Length; i++)
            {
                cur[0] = i;
                for (int j = 1; j <= b.Length; j++)
                    cur[j] = System.Math.Min(System.Math.Min(cur[j - 1] + 1, prev[j] + 1),
                                             prev[j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
                // The finished row becomes prev for the next character of a. When a is empty the
                // loop never runs, and the result is b.Length.
                System.Array.Copy(cur, prev, cur.Length);
            }
            return prev[b.Length];
        }

        // ---------- Тип результата ----------

        private static Diag TypeMismatch(ParamInfo target, Val v)
        {
            // A unitless result (Rank 0) is passed with Dim.None, so its stored dimension does not
            // affect acceptance.
            if (FormulaFacts.Accepts(target.Kind, v.Rank == 0 ? Dim.None : v.D, v.Rank, v.Bare, v.IsBool, v.IsText))
                return null;

            // Any dimension other than Length with a non-zero rank is described as an angle. For
            // example, Length with rank 2 is described as "длину в степени 2".
            string have = v.IsBool ? "условие (Да/Нет)" : v.IsText ? "текст"
                : v.Rank == 0 ? "число без единиц"
                : v.D == Dim.Length ? (v.Rank == 1 ? "длину" : "длину в степени " + v.Rank)
                : (v.Rank == 1 ? "угол" : "угол в степени " + v.Rank);

            string how;
            // Every kind not listed here falls into default and is explained as a parameter that
            // needs a unitless number.
            switch (target.Kind)
            {
                case Brasanix.Core.BrasanixParamKind.YesNo:
                    how = "Параметр Да/Нет принимает только условие: «Ширина > 100 мм», not(...), and(...). Единица и ноль формулой не задаются — это проверено, Revit их не берёт.";
                    break;
                case Brasanix.Core.BrasanixParamKind.Text:
                    how = "Текстовый параметр принимает только строку в кавычках или if по числовому условию: if(Ширина > 100 мм, \"да\", \"нет\"). Склейки текста в Revit нет.";
                    break;
                case Brasanix.Core.BrasanixParamKind.Length:
                    how = "Параметру длины нужна длина. Голое число Revit допишет сам, но частное вроде «Ширина / Глубина» длиной уже не является — умножь его на длину.";
                    break;
                case Brasanix.Core.BrasanixParamKind.Angle:
                    how = "Параметру угла нужен угол: «45», «45°», asin(...), atan(...). Выражение «pi() / 4» углом не считается — это проверено.";
                    break;
                case Brasanix.Core.BrasanixParamKind.Area:
                    how = "Параметру площади нужна длина, умноженная на длину: «Ширина * Высота». Одна длина площадью не является, произведение трёх — тем более.";
                    break;
                default:
                    how = "Числовому параметру нужно число без единиц. Длину обезразмеривают делением: «Ширина / 1 мм».";
                    break;
            }
            return new Diag
            {
                Kind = DiagKind.Error,
                Title = "Результат не подходит параметру",
                Text = "Формула даёт " + have + ", а «" + target.Name + "» — это " + FormulaFacts.KindName(target.Kind) + ". " + how,
                Revit = RevitSyntax,
            };
        }

        /// <summary>
        /// Spaces are dropped first, so a number and its unit stay adjacent. A number counts as
        /// bare when it is the last token or the next token is not a Unit. For example, "Ширина *
        /// 2" gives true and "100 мм" gives false.
        /// </summary>
        private static bool HasBareNumber(string f, FamilySnapshot snap)
        {
            var ts = FormulaLexer.Scan(f, snap).Where(t => t.Kind != TokKind.Space).ToList();
            for (int i = 0; i < ts.Count; i++)
                if (ts[i].Kind == TokKind.Number && (i + 1 >= ts.Count || ts[i + 1].Kind != TokKind.Unit))
                    return true;
            return false;
        }

        // ---------- Кто зависит ----------

        /// <summary>Параметры, в чьи формулы входит <paramref name="name"/>.</summary>
        public static List<string> Dependents(string name, FamilySnapshot snap, System.Func<string, string> formulaOf)
        {
            // Only direct references are found, not transitive ones. The parameter itself and
            // parameters with blank formulas are skipped, and the result keeps snap.Params order.
            var list = new List<string>();
            foreach (var q in snap.Params)
            {
                if (q.Name == name) continue;
                var f = formulaOf(q.Name);
                if (string.IsNullOrWhiteSpace(f)) continue;
                if (FormulaLexer.Refs(f, snap).Contains(name)) list.Add(q.Name);
            }
            return list;
        }

        /// <summary>Цепочка ссылок, которая возвращается к <paramref name="name"/>,
        /// или null, если круговой ссылки нет.</summary>
        public static List<string> CyclePath(string name, FamilySnapshot snap, System.Func<string, string> formulaOf)
        {
            // The path starts with name and, on success, ends with name again. seen is shared by
            // the whole search, so each parameter is expanded at most once.
            var path = new List<string> { name };
            var seen = new HashSet<string>(System.StringComparer.Ordinal);
            return Walk(name, name, snap, formulaOf, path, seen) ? path : null;
        }

        private static bool Walk(string start, string current, FamilySnapshot snap,
                                 System.Func<string, string> formulaOf, List<string> path, HashSet<string> seen)
        {
            // The search is depth first: each reference is appended before recursing and removed
            // again when that branch finds no cycle.
            var f = formulaOf(current);
            if (string.IsNullOrWhiteSpace(f)) return false;
            foreach (var r in FormulaLexer.Refs(f, snap))
            {
                // start is compared before seen is consulted, and it is never added to seen, so a
                // reference that closes the loop is always caught.
                if (r == start) { path.Add(r); return true; }
                if (!seen.Add(r)) continue;
                path.Add(r);
                if (Walk(start, r, snap, formulaOf, path, seen)) return true;
                path.RemoveAt(path.Count - 1);
            }
            return false;
        }

        /// <summary>Формула одной строкой: переносы и пробелы подряд схлопываются
        /// в один пробел.</summary>
        public static string OneLine(string f) => string.IsNullOrEmpty(f)
            ? ""
            : Regex.Replace(f, @"\s+", " ").Trim();
    }
}
