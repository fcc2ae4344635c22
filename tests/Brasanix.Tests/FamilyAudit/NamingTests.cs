/*
 * Covers four name checks (family name, type names, name template and mixed alphabet) and the
 * type-renaming fix that consumes their findings. Findings carry string data read with Get:
 * "clean-name" holds the proposed name, "type" the affected type, and "rename-rule" a rule that
 * Names.ApplyRules replays. Findings that flag forbidden characters or length are not fixable,
 * whereas whitespace and alphabet findings point at copy-name or rename-types. One test changes
 * the shared AuditSettings.Current and restores it in finally so that later tests see the old
 * values.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Brasanix.Core;
using Brasanix.Module.FamilyAudit.Audit;

namespace Brasanix.Tests.FamilyAudit;

/// <summary>Четыре проверки имён и переименование типов по их находкам.</summary>
[Collection("global")]
public class NamingTests
{
    [Fact]
    public void Family_name_gives_one_clean_name_for_the_space_rules_and_no_fix_for_length_or_symbols()
    {
        // A leading space, a double space and a slash give three findings in the listed order, and
        // the forbidden-symbol finding comes first.
        var found = new Fam(" Дверь  900/2100").Find("fam.name.family");
        Assert.Equal(new[] { "Запрещённые символы в имени: /", "Пробелы в начале или в конце имени", "Сдвоенные пробелы в имени" },
            found.Select(x => x.Message));
        Assert.False(found[0].Fixable);
        // Both space findings propose the same name with the slash still in it, because they only
        // clean whitespace.
        Assert.All(found.Skip(1), x => Assert.Equal(("Дверь 900/2100", "fam.fix.copy-name"), (x.Get("clean-name"), x.FixId)));

        // 51 characters exceeds the limit of 50 named in the message, while the underscore and the
        // Cyrillic х in the next name pass.
        Assert.StartsWith("Имя длиннее 50 знаков", Assert.Single(new Fam(new string('Д', 51)).Find("fam.name.family")).Message);
        Assert.Empty(new Fam("Дверь_900х2100").Find("fam.name.family"));

        // Пробелы и латинская C: обе проверки дают одно готовое имя.
        var both = new Fam("Дверь  Cтандарт").Run("fam.name.family", "fam.name.mixed-alphabet").Findings;
        Assert.Equal(new[] { "Дверь Стандарт" }, both.Select(x => x.Get("clean-name")).Distinct());
    }

    [Fact]
    public void Type_names_follow_the_family_rules_or_their_own_length()
    {
        var f = new Fam();
        f.Type("600х1200 ");
        f.Type("600*1200");
        f.Type("Очень длинное имя типа на сорок пять знаков!!");
        // With the default settings, type names follow the family rules, so the trailing space and
        // the asterisk are flagged, while the 45-character name stays under the family limit of
        // 50.
        var found = f.Find("fam.name.types");
        Assert.Equal(new[] { "600х1200 ", "600*1200" }, found.Select(x => x.Target.Name));
        // The trailing-space finding records the rule "trim" and the trimmed name, while the
        // asterisk finding has no fix.
        Assert.Equal(("600х1200 ", "trim", "600х1200"), (found[0].Get("type"), found[0].Get("rename-rule"), found[0].Get("clean-name")));
        Assert.False(found[1].Fixable);

        var s = AuditSettings.Current;
        var (inherit, own) = (s.TypeNamesInherit, s.TypeNameLength);
        // With inheritance off and an own limit of 40, the asterisk no longer counts, but the
        // 45-character name does; the trailing space is still flagged.
        try
        {
            s.TypeNamesInherit = false;
            s.TypeNameLength = 40;
            Assert.Equal(new[] { "600х1200 ", "Очень длинное имя типа на сорок пять знаков!!" },
                f.Find("fam.name.types").Select(x => x.Target.Name));
        }
        finally { (s.TypeNamesInherit, s.TypeNameLength) = (inherit, own); }
    }

    [Theory]
    [InlineData("264_Арм края проема (ОбщМод_Стена)", null)]
    [InlineData("999_Арм края проема (ОбщМод_Стена)", "Номера «999» нет среди префиксов КР")]
    [InlineData("264_Арм края проема", "Имя КР не по шаблону «264_Имя (Код_Основа)»")]
    [InlineData("264_Арм края проема (ОбщМод_Крыша)", "Основы «Крыша» нет в списке")]
    [InlineData("Витраж_ПИК-СЭМ_1Эт", null)]
    [InlineData("ОкноРен_1Эт", "Дирекция приклеена к префиксу: «ОкноРен_»")]
    [InlineData("Стул офисный", "Имя не проверял: ни шаблон КР, ни АР/АИ")]
    public void Name_template_is_recognised_and_checked(string name, string message)
    {
        // A null message means the name must pass; otherwise exactly one finding with that text is
        // expected.
        var found = new Fam(name).Find("fam.name.template");
        if (message == null) Assert.Empty(found);
        else Assert.Equal(message, Assert.Single(found).Message);
    }

    [Fact]
    public void Mixed_alphabet_words_get_the_majority_alphabet_unless_excepted()
    {
        var f = new Fam("Дверь Cтандарт"); // C латинская
        f.Type("Окно ЕI60");                // исключение EI
        f.Type("Bход 900");                 // B латинская
        f.Type("Вход 900х2100");

        // The family name and "Bход 900" are flagged, while "Окно ЕI60" is excepted and "Вход
        // 900х2100" is all Cyrillic, so Count is 2.
        var found = f.Find("fam.name.mixed-alphabet");
        Assert.Equal(2, found.Count);
        Assert.Equal(("Дверь Стандарт", "fam.fix.copy-name"), (found[0].Get("clean-name"), found[0].FixId));
        // A type gets rename-types with a whole-word rule "replace:old=new", whereas the family
        // name only gets copy-name.
        Assert.Equal(("Bход 900", "replace:Bход=Вход", "Вход 900", "fam.fix.rename-types"),
            (found[1].Get("type"), found[1].Get("rename-rule"), found[1].Get("clean-name"), found[1].FixId));
    }

    [Fact]
    public void Rename_types_applies_every_rule_reported_for_a_type()
    {
        var f = new Fam();
        var first = f.Type(" 600х1200");
        f.Type("Bход  900");
        f.Type("Вход 900х2100");
        // " 600х1200" gets one trim finding, "Bход  900" gets one finding from each check and the
        // third type is clean, so three findings feed the fix and both rules must land on "Bход
        // 900" to reach "Вход 900".
        var findings = f.Run("fam.name.types", "fam.name.mixed-alphabet").Findings;

        var report = new FixRunner(f.App).Apply(findings, null);
        Assert.Equal((3, 0), (report.Fixed, report.Skipped));
        Assert.Equal(new[] { "600х1200", "Вход 900", "Вход 900х2100" },
            f.Fm.Types.Cast<FamilyType>().Select(t => t.Name));
        Assert.Empty(f.Run("fam.name.types", "fam.name.mixed-alphabet").Findings);
        // The FamilyType object kept from before the fix shows the new name, so the type is
        // renamed rather than replaced.
        Assert.Equal("600х1200", first.Name);
        // rename-types is linked from both checks, listed in this order.
        Assert.Equal(new[] { "fam.name.types", "fam.name.mixed-alphabet" },
            BrasanixRegistry.ChecksForFix("fam.fix.rename-types").Select(c => c.Meta.Id));
    }

    [Fact]
    public void Apply_rules_keeps_its_order_and_replaces_whole_words_only()
    {
        // Rules run in list order and unknown ones are ignored. "  ЕI  ЕI30 Дверь " is trimmed to
        // "ЕI  ЕI30 Дверь"; the whole word ЕI becomes EI while ЕI30 stays; then double spaces
        // collapse, giving "EI ЕI30 Дверь".
        var rules = new List<string> { "trim", "replace:ЕI=EI", "single-spaces", "неизвестное" };
        Assert.Equal("EI ЕI30 Дверь", Brasanix.Module.FamilyAudit.Checks.Names.ApplyRules("  ЕI  ЕI30 Дверь ", rules));
        // A null rule list returns the input unchanged.
        Assert.Equal("Дверь", Brasanix.Module.FamilyAudit.Checks.Names.ApplyRules("Дверь", null));
    }
}
