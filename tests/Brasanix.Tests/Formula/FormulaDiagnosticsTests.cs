/*
 * Checks FormulaDiagnostics.Check against formula drafts and asserts the verdict kind, title, text
 * and suggested fix it returns. Every test goes through one Check helper backed by a single engine
 * built from FormulaFamily.Make(). The error theories feed each suggested fix back through Check,
 * so a fix must itself pass as Ok. The facts cover the nearest-name hint, a circular chain, the
 * usage summary, commas between arguments and the list of direct dependents.
 */
using System.Collections.Generic;
using Brasanix.Module.Formula.Engine;

namespace Brasanix.Tests.Formula;

public class FormulaDiagnosticsTests
{
    /// <summary>
    /// Built once and shared by all tests; a test that needs drafts in place builds its own engine
    /// and passes it to Check.
    /// </summary>
    private static readonly FormulaEngine Engine = FormulaFamily.Engine(FormulaFamily.Make());

    private static Diag Check(string target, string draft, FormulaEngine engine = null)
    {
        engine ??= Engine;
        return FormulaDiagnostics.Check(engine.Snapshot.Find(target), draft, engine, 0);
    }

    [Theory]
    [InlineData("Зазор", "Шрина + 100 мм", "Параметра «Шрина» в семействе нет", "[Ширина] + 100 мм")]
    [InlineData("Створки", "if(Ширина > 700 мм, 2, (1", "Не закрыта скобка", "if(Ширина > 700 мм, 2, (1))")]
    [InlineData("Зазор", "Ширина * 1,5", "Десятичная запятая", "Ширина * 1.5")]
    [InlineData("Зазор", "Ширина * 1,5 + if(Петли,1,2)", "Десятичная запятая", "Ширина * 1.5 + if(Петли,1,2)")]
    [InlineData("Створки", "if(Петли; 2; 1)", "Точка с запятой", "if(Петли, 2, 1)")]
    [InlineData("Петли", "Ширина >= 700 мм", "Оператора «>=» в Revit нет", "not(Ширина < 700 мм)")]
    [InlineData("Петли", "Ширина <> 700 мм", "Оператора «<>» в Revit нет", "not(Ширина = 700 мм)")]
    public void ErrorWithFixThatChecksClean(string target, string draft, string title, string fix)
    {
        var d = Check(target, draft);
        Assert.Equal(DiagKind.Error, d.Kind);
        Assert.Equal(title, d.Title);
        Assert.Equal(fix, d.FixText);
        // The suggested text goes back through Check, so each fix must pass with Ok: for example
        // "Ширина * 1,5" becomes "Ширина * 1.5".
        Assert.Equal(DiagKind.Ok, Check(target, d.FixText).Kind);
    }

    [Fact]
    public void UnknownNameNamesItsNearestMatch()
        => Assert.StartsWith("Похоже на «Ширина»", Check("Зазор", "Шрина + 100 мм").Text);

    [Theory]
    [InlineData("Ширина", "Ширина) + 1", "Лишняя закрывающая скобка")]
    [InlineData("Ширина", "max(Ширина, 1)", "Функции «max» в Revit нет")]
    [InlineData("Ширина", "Зазор * 2", "Параметр экземпляра в формуле типа")]
    [InlineData("Зазор", "Ширина / Высота", "Результат не подходит параметру")]
    [InlineData("Петли", "1", "Результат не подходит параметру")]
    [InlineData("Отчётный", "Ширина", "Параметр не принимает формулу")]
    [InlineData("Створки", "Ширина / 0", "Формула не считается")]
    public void ErrorWithoutFix(string target, string draft, string title)
    {
        var d = Check(target, draft);
        Assert.Equal(DiagKind.Error, d.Kind);
        Assert.Equal(title, d.Title);
        // These errors come with no replacement text, so FixText stays null.
        Assert.Null(d.FixText);
    }

    [Fact]
    public void CycleShowsTheWholeChain()
    {
        var drafts = new Dictionary<string, string> { ["Ширина"] = "Площадь / 2 м" };
        // The draft makes Ширина use Площадь. Passing the drafts to the engine closes the loop, so
        // the chain reads Ширина → Площадь → Ширина.
        var d = Check("Ширина", drafts["Ширина"], FormulaFamily.Engine(FormulaFamily.Make(), drafts));
        Assert.Equal("Круговая ссылка", d.Title);
        Assert.Contains("Ширина → Площадь → Ширина", d.Text);
    }

    [Fact]
    public void CleanFormulaListsWhatItUses()
    {
        var d = Check("Зазор", "Высота / 2 + 10");
        Assert.Equal(DiagKind.Ok, d.Kind);
        Assert.Contains("Использует 1: Высота", d.Text);
        Assert.Contains("Голые числа Revit допишет как «мм»", d.Text);
    }

    /// <summary>
    /// A comma between if(...) arguments separates them and must not raise the decimal-comma error
    /// that "1,5" does.
    /// </summary>
    [Fact]
    public void CommaBetweenArgumentsIsNoDecimalComma()
        => Assert.Equal(DiagKind.Ok, Check("Створки", "if(Ширина > 700 мм,2,1)").Kind);

    /// <summary>
    /// Only parameters that use Ширина directly are expected, in this exact order.
    /// </summary>
    [Fact]
    public void DependentsAreDirectUsersOnly()
        => Assert.Equal(new[] { "Высота", "Площадь" },
            FormulaDiagnostics.Dependents("Ширина", Engine.Snapshot, Engine.FormulaOf));
}
