/*
 * View-model rows for the check registry. CheckRow wraps one registered check with its on/off flag
 * and the count from the last run. GroupRow holds a list of CheckRows and works out its own state
 * from them on every read instead of storing it. Because of that, a change to a child only reaches
 * bindings on the group after GroupRow.Refresh raises the derived property names. The AllEnabled
 * setter does this itself: it pushes the value into every child and then refreshes once. Both
 * classes notify bindings through Row.Changed.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Brasanix.Core;

namespace Brasanix.Module.FamilyAudit.Ui;

/// <summary>Строка проверки: классный признак, техническое имя и короткая подсказка.</summary>
public sealed class CheckRow : Row
{
    private bool _enabled;

    internal CheckRow(RegisteredCheck check, bool enabled, int found)
    {
        Check = check;
        _enabled = enabled;
        Found = found;
    }

    public RegisteredCheck Check { get; }
    public string Id => Check.Meta.Id;
    public string Title => Check.Meta.Title;
    /// <summary>
    /// Builds a multi-line tooltip: the description (or the title when the description is null),
    /// then the id on its own line, then a third line only for checks that change the document.
    /// </summary>
    public string Tip => (Check.Meta.Description ?? Check.Meta.Title) + "\n" + Check.Meta.Id
        + (Check.Meta.ChangesDocument ? "\nМеняет документ и сразу откатывает изменения" : string.Empty);

    public bool Mutates => Check.Meta.ChangesDocument;
    public bool IsError => Check.Meta.Severity == Severity.Error;
    public bool IsWarning => Check.Meta.Severity == Severity.Warning;

    /// <summary>Сколько нашлось прошлым прогоном; до первого прогона — ничего.</summary>
    public int Found { get; }
    /// <summary>
    /// Zero and negative counts both show as a dash, so "nothing found" and "not run yet" look the
    /// same here.
    /// </summary>
    public string FoundText => Found > 0 ? Found.ToString(CultureInfo.CurrentCulture) : "—";

    public bool Enabled
    {
        get => _enabled;
        set
        {
            // Raises a change even when the value is the same, and only for this row; a GroupRow
            // that holds it reads the new value on its next get, but its bindings learn of it only
            // through GroupRow.Refresh.
            _enabled = value;
            Changed(nameof(Enabled));
        }
    }
}

/// <summary>Группа проверок в реестре: в ней видно, сколько из однотипных правил включено, и сколько длинных.</summary>
public sealed class GroupRow : Row
{
    private bool _expanded;
    private bool _selected;

    internal GroupRow(string name, IEnumerable<CheckRow> checks, int found, Severity? worst, bool hasReport)
    {
        Name = name;
        // Copies the sequence into the group's own list; null gives an empty group, which IsAll
        // treats as the catch-all row.
        Checks = checks?.ToList() ?? new List<CheckRow>();
        Found = found;
        Worst = worst;
        HasReport = hasReport;
    }

    public string Name { get; }
    public List<CheckRow> Checks { get; }

    public int Found { get; }
    public string FoundText => Found.ToString(CultureInfo.CurrentCulture);
    public Severity? Worst { get; }
    /// <summary>Были ли находки вообще: до первого прогона — тишина, это не «всё чисто».</summary>
    public bool HasReport { get; }
    /// <summary>Метка найденных в шапке показывается только у включённых: если группу отключили, висящая сверху цифра вводит в заблуждение.</summary>
    public bool FoundBadgeVisible => HasReport && Enabled && Found > 0;

    /// <summary>
    /// An empty group is the "all" row: Enabled and Disabled are both false for it and EnabledText
    /// is empty.
    /// </summary>
    public bool IsAll => Checks.Count == 0;
    public bool HasChecks => Checks.Count > 0;
    public bool IsError => Worst == Severity.Error;
    public bool IsWarning => Worst == Severity.Warning;

    /// <summary>
    /// One enabled child is enough. With 1 of 3 on, Enabled and AllEnabled are true, Disabled is
    /// false, and EnabledText is "1 из 3".
    /// </summary>
    public bool Enabled => Checks.Count > 0 && Checks.Any(c => c.Enabled);
    public bool Disabled => Checks.Count > 0 && !Enabled;

    public bool AllEnabled
    {
        get => Enabled;
        set
        {
            // Each child raises its own notification, then the group re-raises its derived
            // properties once.
            foreach (var c in Checks)
            {
                c.Enabled = value;
            }
            Refresh();
        }
    }

    public string EnabledText
    {
        get
        {
            if (Checks.Count == 0)
            {
                return string.Empty;
            }
            var on = Checks.Count(c => c.Enabled);
            return on == 0 ? "выключено — не гонялось" : on + " из " + Checks.Count;
        }
    }

    /// <summary>Есть ли в группе правила, меняющие документ.</summary>
    public bool Slow => Checks.Any(c => c.Mutates);
    public string EstimateText => "дольше";

    public bool Expanded
    {
        get => _expanded;
        set
        {
            _expanded = value;
            Changed(nameof(Expanded));
        }
    }

    public bool Selected
    {
        get => _selected;
        set
        {
            _selected = value;
            Changed(nameof(Selected));
        }
    }

    /// <summary>
    /// Lists every property derived from the children's Enabled flags; Found, Worst and HasReport
    /// are fixed at construction and are not re-raised.
    /// </summary>
    public void Refresh()
    {
        Changed(nameof(AllEnabled));
        Changed(nameof(EnabledText));
        Changed(nameof(Enabled));
        Changed(nameof(Disabled));
        Changed(nameof(FoundBadgeVisible));
    }
}
