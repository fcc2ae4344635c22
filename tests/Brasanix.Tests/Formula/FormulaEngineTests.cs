/*
 * Evaluates formulas with one engine built over the door family, whose type 0 has width 600 mm and
 * type 1 has 900 mm. Calc evaluates a formula for a type index and formats the result by the
 * target parameter, so the same number shows as millimetres, an integer, degrees or Да/Нет. Other
 * tests cover stored formulas chained through the size table, refusals with a readable reason and
 * a cycle made by a draft formula.
 */
using System.Collections.Generic;
using Brasanix.Module.Formula.Engine;

namespace Brasanix.Tests.Formula;

public class FormulaEngineTests
{
    /// <summary>
    /// Shared by every case here, so these tests only read from it.
    /// </summary>
    private static readonly FormulaEngine Engine = FormulaFamily.Engine(FormulaFamily.Make());

    /// <summary>
    /// The target only picks the display format; the value comes from the formula and the type
    /// alone.
    /// </summary>
    private static string Calc(string formula, string target, int type)
        => Engine.Format(Engine.Snapshot.Find(target), Engine.Eval(formula, type));

    /// <summary>
    /// Worked cases: (2 + 3) * 2 ^ 2 - 6 / 3 is 5 * 4 - 2 = 18; a bare 50 added to a length counts
    /// as millimetres, 650 мм; 600 / 7 is about 85.7 and shows as 86 for the integer target; the
    /// rounding sum is 3 + 1 + 1 + 3 + 4 = 12; sin(90) + cos(0) + log(100) + 90 = 94, so angles are
    /// in degrees and log is base ten; size_lookup gives 2100 for 600, the 2000 mm default for 900
    /// and 2200 for a bare key of 800.
    /// </summary>
    [Theory]
    [InlineData("(2 + 3) * 2 ^ 2 - 6 / 3", "Створки", 0, "18")]
    [InlineData("Ширина + 100 мм", "Ширина", 0, "700 мм")]
    [InlineData("Ширина / 2 + 1 м", "Ширина", 1, "1450 мм")]
    [InlineData("Ширина + 50", "Ширина", 0, "650 мм")]
    [InlineData("Ширина * 2 / 1 мм", "Створки", 1, "1800")]
    [InlineData("Ширина / 7 / 1 мм", "Створки", 0, "86")]
    [InlineData("asin(1)", "Угол", 0, "90°")]
    [InlineData("if(Ширина > 700 мм, 2, 1)", "Створки", 0, "1")]
    [InlineData("if(Ширина > 700 мм, 2, 1)", "Створки", 1, "2")]
    [InlineData("and(Петли, Ширина > 500 мм)", "Петли", 0, "Да")]
    [InlineData("and(Петли, Ширина > 500 мм)", "Петли", 1, "Нет")]
    [InlineData("or(Петли, Ширина = 900 мм)", "Петли", 1, "Да")]
    [InlineData("not(Петли)", "Петли", 0, "Нет")]
    [InlineData("round(2.5) + roundup(0.2) + rounddown(1.7) + abs(-3) + sqrt(16)", "Створки", 0, "12")]
    [InlineData("sin(90) + cos(0) + log(100) + Угол / 1°", "Створки", 0, "94")]
    [InlineData("size_lookup(Размеры дверей, \"Высота\", 2000 мм, Ширина)", "Высота", 0, "2100 мм")]
    [InlineData("size_lookup(Размеры дверей, \"Высота\", 2000 мм, Ширина)", "Высота", 1, "2000 мм")]
    [InlineData("size_lookup(Размеры дверей, \"Высота\", 2000 мм, 800)", "Высота", 0, "2200 мм")]
    public void Evaluates(string formula, string target, int type, string shown)
        => Assert.Equal(shown, Calc(formula, target, type));

    [Fact]
    public void StoredFormulasChainThroughTheLookupTable()
    {
        // Высота берётся из таблицы, Площадь = Ширина * Высота: 0,6 м × 2,1 м и 0,9 м × 2 м.
        Assert.Equal("2100 мм", Engine.Display(Engine.Snapshot.Find("Высота"), 0));
        // The comma is replaced so the check holds whichever decimal separator the display uses.
        Assert.Equal("1.8 м²", Engine.Display(Engine.Snapshot.Find("Площадь"), 1).Replace(',', '.'));
    }

    /// <summary>
    /// Each reason is matched as part of the FormulaError message; type 0 has width 600 mm, which
    /// is why Ширина - 600 мм divides by zero.
    /// </summary>
    [Theory]
    [InlineData("Марка + 1", "Склейки текста")]
    [InlineData("if(1, 2, 3)", "Первый аргумент if")]
    [InlineData("Ширина / (Ширина - 600 мм)", "Деление на ноль")]
    [InlineData("Ширина + Угол", "Нельзя складывать")]
    [InlineData("Материал", "материал или картинка")]
    [InlineData("not(Петли, Петли)", "должно быть 1")]
    [InlineData("size_lookup(Окна, \"Высота\", 0, Ширина)", "Таблицы «Окна» в семействе нет")]
    [InlineData("size_lookup(Окна - 2, \"Высота\", 0, Ширина)", "Таблицы «Окна - 2» в семействе нет")]
    [InlineData("size_lookup(Размеры дверей, \"Глубина\", 0, Ширина)", "нет столбца «Глубина»")]
    public void RefusesWithReason(string formula, string reason)
        => Assert.Contains(reason, Assert.Throws<FormulaError>(() => Engine.Eval(formula, 0)).Message);

    [Fact]
    public void CycleThroughDraftsFailsEvaluation()
    {
        // A fresh family and engine, since drafts change what the engine sees and the shared
        // engine must stay as built.
        var doc = FormulaFamily.Make();
        // Площадь is Ширина * Высота, so this draft makes Ширина depend on itself through Площадь.
        var drafts = new Dictionary<string, string> { ["Ширина"] = "Площадь / 2 м" };
        var engine = FormulaFamily.Engine(doc, drafts);
        Assert.Contains("Круговая ссылка", Assert.Throws<FormulaError>(() => engine.ValueOf("Площадь", 0)).Message);
        // Высота looks up Ширина, so it is caught in the cycle too, and Display shows a dash
        // instead of throwing.
        Assert.Equal("—", engine.Display(engine.Snapshot.Find("Высота"), 0));
    }
}
