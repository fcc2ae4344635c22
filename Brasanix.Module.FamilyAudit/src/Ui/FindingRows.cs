/*
 * View-model rows for audit results. FindingRow wraps one Finding and adds session state: the
 * Checked mark and FixedNow. FindingGroupRow gathers the findings that share a check and a
 * message. It subscribes to each item's PropertyChanged, so toggling Checked or FixedNow on any
 * item re-raises the group's counts and fix caption. StatRow and SectionRow are flat display rows
 * that never notify. Severity is tested only for Error and Warning; any other value counts as
 * neither.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brasanix.Core;

namespace Brasanix.Module.FamilyAudit.Ui;

/// <summary>Строка блока «Модель» — плоская, вешать и перечитывать нечего.</summary>
public sealed class StatRow
{
    internal StatRow(string caption, string value, string hint = null, Severity? severity = null)
    {
        Caption = caption;
        Value = value;
        Hint = hint;
        Severity = severity;
    }

    public string Caption { get; }
    public string Value { get; }
    public string Hint { get; }
    public Severity? Severity { get; }

    public bool IsError => Severity == Brasanix.Core.Severity.Error;
    public bool IsWarning => Severity == Brasanix.Core.Severity.Warning;
    /// <summary>
    /// Sort key: Error 0, Warning 1, anything else including null 2, so an ascending sort puts
    /// errors first.
    /// </summary>
    internal int Rank => Severity == Brasanix.Core.Severity.Error ? 0 : Severity == Brasanix.Core.Severity.Warning ? 1 : 2;

    public bool HasHint => !string.IsNullOrEmpty(Hint);
}

/// <summary>Строка находки. Главное поле — объект.</summary>
public sealed class FindingRow : Row
{
    internal FindingRow(Finding finding)
    {
        Finding = finding;
    }

    public Finding Finding { get; }

    /// <summary>
    /// Falls back from the target's name to its ToString, and to a dash when there is no target at
    /// all.
    /// </summary>
    public string Object => Finding.Target?.Name ?? Finding.Target?.ToString() ?? "—";
    public string Message => Finding.Message;
    public string CheckId => Finding.CheckId;
    /// <summary>
    /// Findings without a group fall under a catch-all label; FindingGroupRow.Group uses the same
    /// literal for an empty group.
    /// </summary>
    public string Group => Finding.Group ?? "Прочее";
    public string Details => Finding.Details;
    public bool HasDetails => !string.IsNullOrEmpty(Finding.Details);

    public bool Fixable => Finding.Fixable;

    /// <summary>Подпись кнопки: чинит не абстрактное «исправить», а конкретное действие — удалить, переименовать, перезагрузить.</summary>
    public string FixTitle => BrasanixRegistry.FindFix(Finding.FixId)?.Meta.Title ?? "Исправить";

    /// <summary>
    /// A finding with no target can never be shown in the model.
    /// </summary>
    public bool CanShow => Finding.Target?.CanShowInModel ?? false;
    public bool IsError => Finding.Severity == Brasanix.Core.Severity.Error;
    public bool IsWarning => Finding.Severity == Brasanix.Core.Severity.Warning;

    /// <summary>Имя после починки — строкой рядом, чтобы глазами свериться перед починкой.</summary>
    public string After => Finding.Get("clean-name");
    /// <summary>
    /// Compared ordinally, so a change in case alone still counts as a rename. Example: type
    /// "Door_01", clean-name "Door 01" gives HasAfter true; with no clean-name HasAfter is false.
    /// </summary>
    public string Before => Finding.Get("type") ?? Object;
    public bool HasAfter => !string.IsNullOrEmpty(After) && !string.Equals(After, Before, StringComparison.Ordinal);

    private bool _fixedNow;

    /// <summary>Поправлено в этом сеансе: строка видна пользователю до повторного аудита.</summary>
    public bool FixedNow
    {
        get => _fixedNow;
        set
        {
            _fixedNow = value;
            Changed(nameof(FixedNow));
            // Actionable is derived from FixedNow, so it has to be re-raised alongside it.
            Changed(nameof(Actionable));
        }
    }

    /// <summary>
    /// New rows start checked, so a group's batch fix covers every actionable item until the user
    /// unticks some.
    /// </summary>
    private bool _checked = true;

    /// <summary>Отмечена к починке.</summary>
    public bool Checked
    {
        get => _checked;
        set
        {
            _checked = value;
            Changed(nameof(Checked));
        }
    }

    /// <summary>Есть способ чинить и ещё не поправили.</summary>
    public bool Actionable => Fixable && !FixedNow;

    /// <summary>По объекту, сообщению, комментарию и проверке; пустая строка поиска совпадает со всеми.</summary>
    internal bool Matches(string query)
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            return true;
        }
        // Case-insensitive substring search under the current culture; Has skips null fields. The
        // finding's group is not searched.
        return Has(Object, query) || Has(Message, query) || Has(Details, query)
            || Has(CheckId, query) || Has(Finding.CheckTitle, query);
    }

    private static bool Has(string value, string query) =>
        value != null && value.IndexOf(query, StringComparison.CurrentCultureIgnoreCase) >= 0;
}

/// <summary>Группа находок одной проверки.</summary>
public sealed class FindingGroupRow : Row
{
    private bool _expanded;

    internal FindingGroupRow(string checkId, string checkTitle, string message, IEnumerable<FindingRow> items)
    {
        CheckId = checkId;
        Items = items?.ToList() ?? new List<FindingRow>();
        // The title falls back to the id and the message falls back to the title, so the header
        // text is never blank unless the id is.
        CheckTitle = string.IsNullOrEmpty(checkTitle) ? checkId : checkTitle;
        Message = string.IsNullOrEmpty(message) ? CheckTitle : message;
        foreach (var item in Items)
        {
            // Any property change on an item, such as Checked or FixedNow, refreshes the group's
            // counts and caption.
            item.PropertyChanged += (s, e) => Refresh();
        }
    }

    public string CheckId { get; }
    public string CheckTitle { get; }
    public string Message { get; }
    /// <summary>
    /// Joining id and message keeps two groups of the same check apart when their messages differ.
    /// </summary>
    public string Key => CheckId + "\n" + Message;

    public List<FindingRow> Items { get; }
    public int Count => Items.Count;
    /// <summary>
    /// The first item's group stands for the whole group.
    /// </summary>
    public string Group => Items.Count > 0 ? Items[0].Group : "Прочее";
    /// <summary>
    /// Takes the highest Severity among the items by the enum's ordering; an empty group reports
    /// Info.
    /// </summary>
    public Severity Severity => Items.Count == 0 ? Brasanix.Core.Severity.Info : Items.Max(i => i.Finding.Severity);
    public bool IsError => Severity == Brasanix.Core.Severity.Error;
    public bool IsWarning => Severity == Brasanix.Core.Severity.Warning;
    /// <summary>i — ни к чему не придерётся, но решать всё равно придётся.</summary>
    public string Glyph => IsError ? "✕" : IsWarning ? "!" : "i";
    public bool HasMany => Count > 1;

    public string CountText => Plurals.Objects(Count);

    /// <summary>Первые объекты после названия: не больше двух, дальше — многоточие.</summary>
    public string TailText
    {
        get
        {
            if (Count == 0)
            {
                return string.Empty;
            }
            if (Count == 1)
            {
                return " — " + Items[0].Object;
            }
            // With items A, B, C this gives " — A, B…"; with A and B only it gives " — A, B".
            var shown = Items.Take(2).Select(i => i.Object).ToList();
            var rest = Count - shown.Count;
            var names = string.Join(", ", shown);
            return rest > 0 ? " — " + names + "…" : " — " + names;
        }
    }

    /// <summary>Сколько строк пойдут в пачку: с починкой, не поправленных и отмеченных.</summary>
    public int ActionableCount => Items.Count(i => i.Actionable && i.Checked);
    public bool AnyFixable => ActionableCount > 0;
    public bool AllFixed => Items.Count > 0 && Items.All(i => i.FixedNow);
    public bool CanShow => Items.Any(i => i.CanShow);

    /// <summary>Подпись кнопки группы: одна починка — её название как есть, разные — общее «Исправить».</summary>
    public string FixText
    {
        get
        {
            // Example: three checked, unfixed items that all map to "Удалить" give "Удалить все
            // 3", two give "Удалить оба", and mixed fix titles give "Исправить все 3". With none,
            // titles is empty and the caption is the bare "Исправить".
            var titles = Items.Where(i => i.Actionable && i.Checked).Select(i => i.FixTitle).Distinct().ToList();
            var head = titles.Count == 1 ? titles[0] : "Исправить";
            var n = ActionableCount;
            return n <= 1 ? head : n == 2 ? head + " оба" : head + " все " + n;
        }
    }

    public bool Expanded
    {
        get => _expanded;
        set
        {
            _expanded = value;
            Changed(nameof(Expanded));
        }
    }

    /// <summary>
    /// Only the properties that depend on item state; Count, Severity and TailText are not
    /// re-raised because the item list itself never changes.
    /// </summary>
    public void Refresh()
    {
        Changed(nameof(ActionableCount));
        Changed(nameof(AnyFixable));
        Changed(nameof(AllFixed));
        Changed(nameof(FixText));
    }
}

/// <summary>Строка раздела реестра проверок.</summary>
public sealed class SectionRow
{
    internal SectionRow(string name, int count, Severity worst)
    {
        Name = name;
        Count = count;
        Worst = worst;
    }

    public string Name { get; }
    public int Count { get; }
    public Severity Worst { get; }
    public bool IsError => Worst == Brasanix.Core.Severity.Error;
    public bool IsWarning => Worst == Brasanix.Core.Severity.Warning;
    /// <summary>Строкой, а не числом.</summary>
    public string CountText => Count.ToString(System.Globalization.CultureInfo.CurrentCulture);
}
