/*
 * View-model types for a list of audit checks and their settings. Each SettingsRow takes its
 * identity and metadata from a RegisteredCheck, and keeps its enabled state, severity override and
 * field values in an AuditSettings draft. The row's only own state is the Selected flag. After the
 * draft changes, Refresh raises change notifications for the properties derived from the draft.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Brasanix.Core;
using Brasanix.Module.FamilyAudit.Audit;

namespace Brasanix.Module.FamilyAudit.Ui;

public sealed class SettingsSection
{
    internal SettingsSection(string name) { Name = name; }
    public string Name { get; }
}

/// <summary>Строка в списке проверок. Имя, состояние и серьёзность
/// читаются из модели <see cref="RegisteredCheck"/> и <see cref="AuditSettings"/>;
/// своё состояние у строки есть только для выделения пакетных действий.</summary>
public sealed class SettingsRow : Row
{
    private readonly AuditSettings _draft;
    private bool _selected;

    internal SettingsRow(RegisteredCheck check, CheckSettings settings, AuditSettings draft)
    {
        Check    = check;
        Settings = settings;
        _draft   = draft;
    }

    internal RegisteredCheck Check    { get; }
    internal CheckSettings   Settings { get; }

    public string CheckId          => Check.Meta.Id;
    public string Name             => Check.Meta.Title;
    public string Description      => Check.Meta.Description ?? string.Empty;
    public string GroupName        => Check.Meta.Group       ?? "Прочее";
    public Severity DefaultSeverity => Check.Meta.Severity;
    public bool HasSettings        => Settings is { Fields.Count: > 0 };
    /// <summary>
    /// True when the draft holds a severity override or any field reports a change. A null Settings
    /// counts as having no field changes.
    /// </summary>
    public bool HasChanges =>
        _draft.SeverityOf(CheckId) is not null || (Settings?.Fields.Any(f => f.IsChanged(_draft)) ?? false);
    /// <summary>
    /// True only for a chips field whose list is empty now and whose default is also empty. A list
    /// the user emptied but that has a non-empty default does not count.
    /// </summary>
    public bool ListIsEmpty => Settings?.Fields.Any(f => f.Kind == FieldKind.Chips
        && f.Read(_draft) is List<string> now && now.Count == 0
        && f.Default is List<string> def && def.Count == 0) ?? false;

    public bool Enabled
    {
        get => _draft.IsEnabled(CheckId);
        set { _draft.SetEnabled(CheckId, value); Refresh(); }
    }

    public bool Selected { get => _selected; set { _selected = value; Changed(nameof(Selected)); } }

    /// <summary>
    /// A blank query matches every row. Otherwise a case-insensitive substring check in the current
    /// culture runs on each text, so the query "abc" matches the title "xABCx".
    /// </summary>
    internal bool Matches(string query) => string.IsNullOrWhiteSpace(query)
        || Has(Name, query) || Has(CheckId, query) || Has(Description, query) || Has(GroupName, query);

    private static bool Has(string? value, string query) =>
        value is not null && value.IndexOf(query, System.StringComparison.CurrentCultureIgnoreCase) >= 0;

    internal void Refresh()
    {
        Changed(nameof(Enabled));
        Changed(nameof(HasChanges));
        Changed(nameof(ListIsEmpty));
    }
}
