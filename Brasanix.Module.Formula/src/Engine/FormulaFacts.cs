/*
 * Holds the static reference data for Revit formulas: the supported functions and palette
 * operators grouped for display, the two-character operators and functions Revit lacks with their
 * Revit spellings, and the rule for which value fits which parameter kind. FuncNames is built from
 * Functions, and IsFunction checks words against it; this is how the lexer tags a word as a
 * function. The lexer also tests FakeOperators keys so that a pair such as ">=" stays one token.
 * Palette walks Groups in array order and yields each group's functions before its operators.
 * Every entry in both arrays names a group listed in Groups, so all of them reach the palette.
 */
using System.Collections.Generic;
using System.Linq;
using Brasanix.Core;

namespace Brasanix.Module.Formula.Engine;

/// <summary>
/// Справочник формулы: какие функции и какие операторы Revit понимает.
/// </summary>
public static class FormulaFacts
{
    /// <summary>Группы палитры в том порядке, в каком показываются.</summary>
    public static readonly string[] Groups =
    {
        "Логика", "Сравнение", "Арифметика", "Округление", "Степени и корни",
        "Тригонометрия", "Константы", "Таблицы выбора"
    };

    /// <summary>
    /// Signature — то, что показывает палитра, Insert — что вставляется в формулу.
    /// Arity: −1 — сколько угодно аргументов; 0 — скобки пустые; иначе ровно столько.
    /// </summary>
    public static readonly FuncFact[] Functions =
    {
        new() { Name = "if",       Arity = 3,  Signature = "if(тест, да, нет)", Insert = "if(",
                Hint = "Если тест верен — первое значение, иначе второе", Group = "Логика" },
        new() { Name = "and",      Arity = -1, Signature = "and(a, b, …)",      Insert = "and(",
                Hint = "Верны все условия. Аргументов сколько угодно, не только два", Group = "Логика" },
        new() { Name = "or",       Arity = -1, Signature = "or(a, b, …)",       Insert = "or(",
                Hint = "Верно хотя бы одно. Аргументов сколько угодно, не только два", Group = "Логика" },
        new() { Name = "not",      Arity = 1,  Signature = "not(a)",            Insert = "not(",
                Hint = "Инверсия. Ею же пишется «не равно»: not(a = b)", Group = "Логика" },

        new() { Name = "round",     Arity = 1, Signature = "round(x)",     Insert = "round(",
                Hint = "До ближайшего целого", Group = "Округление" },
        new() { Name = "roundup",   Arity = 1, Signature = "roundup(x)",   Insert = "roundup(",
                Hint = "Вверх — для количества в массиве", Group = "Округление" },
        new() { Name = "rounddown", Arity = 1, Signature = "rounddown(x)", Insert = "rounddown(",
                Hint = "Вниз", Group = "Округление" },
        new() { Name = "abs",       Arity = 1, Signature = "abs(x)",       Insert = "abs(",
                Hint = "Модуль числа", Group = "Округление" },

        new() { Name = "sqrt", Arity = 1, Signature = "sqrt(x)", Insert = "sqrt(",
                Hint = "Квадратный корень", Group = "Степени и корни" },
        new() { Name = "exp",  Arity = 1, Signature = "exp(x)",  Insert = "exp(",
                Hint = "e в степени x", Group = "Степени и корни" },
        new() { Name = "log",  Arity = 1, Signature = "log(x)",  Insert = "log(",
                Hint = "Десятичный логарифм. Натурального в Revit нет", Group = "Степени и корни" },

        new() { Name = "sin", Arity = 1, Signature = "sin(x)", Insert = "sin(",
                Hint = "Синус. Голое число считается градусами", Group = "Тригонометрия" },
        new() { Name = "cos", Arity = 1, Signature = "cos(x)", Insert = "cos(",
                Hint = "Косинус", Group = "Тригонометрия" },
        new() { Name = "tan", Arity = 1, Signature = "tan(x)", Insert = "tan(",
                Hint = "Тангенс", Group = "Тригонометрия" },
        new() { Name = "asin", Arity = 1, Signature = "asin(x)", Insert = "asin(",
                Hint = "Арксинус — результат угол, годится только угловому параметру",
                Group = "Тригонометрия" },
        new() { Name = "acos", Arity = 1, Signature = "acos(x)", Insert = "acos(",
                Hint = "Арккосинус — результат угол", Group = "Тригонометрия" },
        new() { Name = "atan", Arity = 1, Signature = "atan(x)", Insert = "atan(",
                Hint = "Арктангенс — результат угол", Group = "Тригонометрия" },

        new() { Name = "pi", Arity = 0, Signature = "pi()", Insert = "pi()",
                Hint = "Число π. Скобки обязательны", Group = "Константы" },

        // таблица выбора — функция с таблицей в аргументе
        new() { Name = "size_lookup", Arity = -1, Signature = "size_lookup(таблица, \"столбец\", если не найдено, ключи…)",
                Insert = "size_lookup(",
                Hint = "Значение из таблицы выбора: строка ищется по ключам, точным совпадением",
                Group = "Таблицы выбора" },
    };

    /// <summary>
    /// Операторы палитры. Insert — чем подставляется в формулу при вставке.
    /// </summary>
    public static readonly FuncFact[] Operators =
    {
        new() { Signature = "<",  Insert = " < ",     Hint = "Меньше",
                Group = "Сравнение" },
        new() { Signature = ">",  Insert = " > ",     Hint = "Больше — только внутри условия",
                Group = "Сравнение" },
        new() { Signature = "=",  Insert = " = ",     Hint = "Равно. Это сравнение, а не присваивание",
                Group = "Сравнение" },
        new() { Signature = "не больше",   Insert = "not( > )", Hint = "«<=» Revit не понимает: a <= b пишется not(a > b)",
                Group = "Сравнение" },
        new() { Signature = "не меньше",   Insert = "not( < )", Hint = "«>=» пишется not(a < b)",
                Group = "Сравнение" },
        new() { Signature = "не равно",    Insert = "not( = )", Hint = "«<>» пишется not(a = b)",
                Group = "Сравнение" },

        new() { Signature = "+",  Insert = " + ",     Hint = "Сложение",
                Group = "Арифметика" },
        new() { Signature = "-",  Insert = " - ",     Hint = "Вычитание",
                Group = "Арифметика" },
        new() { Signature = "*",  Insert = " * ",     Hint = "Умножение",
                Group = "Арифметика" },
        new() { Signature = "/",  Insert = " / ",     Hint = "Деление",
                Group = "Арифметика" },
        new() { Signature = "^",  Insert = " ^ ",     Hint = "Возведение в степень",
                Group = "Арифметика" },
        new() { Signature = "( )", Insert = "(",      Hint = "Скобки — порядок действий",
                Group = "Арифметика" },
    };

    /// <summary>
    /// Имена функций без учёта регистра — по ним слово при сканировании опознаётся функцией.
    /// </summary>
    private static readonly HashSet<string> FuncNames = new(
        Functions.Select(f => f.Name), System.StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Matches case-insensitively against names in Functions only, so "IF" counts but "max" or "ln"
    /// from FakeFunctions do not. Null or empty gives false without touching the set. FuncNames is
    /// a static field initialised from Functions in declaration order, so it must stay declared
    /// after Functions or type initialisation fails.
    /// </summary>
    public static bool IsFunction(string word) =>
        !string.IsNullOrEmpty(word) && FuncNames.Contains(word);

    /// <summary>
    /// Двухсимвольные операторы, которых Revit не знает, и их запись в Revit.
    /// </summary>
    public static readonly Dictionary<string, string> FakeOperators = new(System.StringComparer.Ordinal)
    {
        [">="] = "not(a < b)",
        ["<="] = "not(a > b)",
        ["<>"] = "not(a = b)",
        ["!="] = "not(a = b)",
        ["=="] = "a = b",
        ["**"] = "a ^ b",
        ["&&"] = "and(a, b)",
        ["||"] = "or(a, b)",
    };

    /// <summary>
    /// Функции, которых в Revit нет, и чем их заменить.
    /// </summary>
    public static readonly Dictionary<string, string> FakeFunctions = new()
    {
        ["max"] = "if(a > b, a, b)",
        ["min"] = "if(a < b, a, b)",
        ["mod"] = "a - rounddown(a / b) * b",
        ["ln"] = "в Revit есть только log — десятичный",
        ["log10"] = "log(x)",
        ["floor"] = "rounddown(x)",
        ["ceiling"] = "roundup(x)",
        ["ceil"] = "roundup(x)",
        ["atan2"] = "atan(y / x)",
        ["concat"] = "склейки текста в Revit нет",
    };

    /// <summary>
    /// Подходит ли значение такой размерности и степени на место параметра этого вида.
    /// Да/Нет подходит только Да/Нет, текст — только тексту. Голое число годится длине,
    /// углу и площади, безразмерное — числу и целому.
    /// </summary>
    public static bool Accepts(BrasanixParamKind target, Dim value, int rank, bool bare, bool isBool, bool isText)
    {
        // Boolean and text values are settled first and on their own. A Yes/No value fits only a
        // Yes/No parameter and a text value only a text parameter, whatever dimension or rank
        // comes with them.
        if (isBool) return target == BrasanixParamKind.YesNo;
        if (isText) return target == BrasanixParamKind.Text;
        // From here the value is numeric. rank is the power of its dimension (2 for an area built
        // from length), and bare marks a plain number with no unit.
        switch (target)
        {
            // A numeric value never fits a Yes/No or text parameter.
            case BrasanixParamKind.YesNo:
            case BrasanixParamKind.Text:
                return false;
            // && binds tighter than ||, so this reads as (Length at rank 1) or (rank 0 and bare).
            // For example, "2 m" or a bare 2 fits a length, but a length squared or a non-bare
            // rank-0 value does not.
            case BrasanixParamKind.Length:
                return value == Dim.Length && rank == 1 || rank == 0 && bare;
            case BrasanixParamKind.Angle:
                return value == Dim.Angle && rank == 1 || rank == 0 && bare;
            // Area has no Dim of its own and is treated as Length at rank 2. A value carrying
            // Length at rank 2 is accepted, while a single length at rank 1 is refused.
            case BrasanixParamKind.Area:
                return value == Dim.Length && rank == 2 || rank == 0 && bare;
            // Number and Integer look only at rank, so any rank-0 value passes, bare or not and
            // whatever Dim it carries.
            case BrasanixParamKind.Number:
            case BrasanixParamKind.Integer:
                return rank == 0;
            // Any other parameter kind accepts nothing.
            default:
                return false;
        }
    }

    /// <summary>
    /// Display name of a parameter kind; any kind not listed here falls to "Особый".
    /// </summary>
    public static string KindName(BrasanixParamKind k) => k switch
    {
        BrasanixParamKind.Length  => "Длина",
        BrasanixParamKind.Angle   => "Угол",
        BrasanixParamKind.Area    => "Площадь",
        BrasanixParamKind.Number  => "Число",
        BrasanixParamKind.Integer => "Целое",
        BrasanixParamKind.YesNo   => "Да/Нет",
        BrasanixParamKind.Text    => "Текст",
        _                      => "Особый",
    };

    /// <summary>Первая запись с таким именем.</summary>
    public static FuncFact? Func(string name) =>
        Functions.FirstOrDefault(f => string.Equals(f.Name, name, System.StringComparison.OrdinalIgnoreCase));

    /// <summary>Палитра целиком: функция и оператор одной группы идут подряд.</summary>
    public static IEnumerable<FuncFact> Palette => Groups.SelectMany(g =>
        Functions.Where(f => f.Group == g).Concat(Operators.Where(o => o.Group == g)));
}
