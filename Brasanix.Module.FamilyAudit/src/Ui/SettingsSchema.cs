/*
 * Describes the editable settings of checks for the settings window. Each SettingField holds a
 * getter and a setter delegate over AuditSettings, plus a default and display hints. IsChanged
 * compares the current value with the default: lists element by element, doubles within a
 * tolerance, everything else through Equals. Reset writes a copy of a list default, so later edits
 * to the settings never change Default. CheckSettings bundles one check's fields with a function
 * that renders a preview string from the settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brasanix.Module.FamilyAudit.Audit;

namespace Brasanix.Module.FamilyAudit.Ui;

/// <summary>Поле настроек проверки в окне.</summary>
public sealed class SettingField
{
    private readonly Func<AuditSettings, object> _get;
    private readonly Action<AuditSettings, object> _set;

    internal SettingField(string label, FieldKind kind, Func<AuditSettings, object> get, Action<AuditSettings, object> set, object fallback)
    {
        Label = label ?? string.Empty;
        Kind = kind;
        _get = get;
        _set = set;
        Default = fallback;
    }

    public string Label { get; }
    public FieldKind Kind { get; }
    public object Default { get; }
    public string Unit { get; internal set; }
    public string Note { get; internal set; }
    public string CheckLabel { get; internal set; }
    public double Min { get; internal set; }
    /// <summary>
    /// Unless set, the numeric range is 0 up to double.MaxValue, in steps of 1.
    /// </summary>
    public double Max { get; internal set; } = double.MaxValue;
    public double Step { get; internal set; } = 1;
    public int Decimals { get; internal set; }
    public string[] Options { get; internal set; }
    public bool Multiline { get; internal set; }

    public object Read(AuditSettings s) => _get(s);
    public void Write(AuditSettings s, object value) => _set(s, value);
    /// <summary>
    /// A list default is copied before it is written, so the settings never share the Default list.
    /// </summary>
    public void Reset(AuditSettings s) => _set(s, CopyOf(Default));

    public bool IsChanged(AuditSettings s) => !Same(Read(s), Default);

    public string Show(object value)
    {
        switch (value)
        {
            case null: return string.Empty;
            case bool b: return b ? "да" : "нет";
            // Doubles show up to three decimals and drop trailing zeros.
            case double d: return d.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture);
            case int n: return n.ToString(System.Globalization.CultureInfo.CurrentCulture);
            case List<string> list: return list.Count == 0 ? "пусто" : string.Join(", ", list);
            default: return value.ToString();
        }
    }

    private static object CopyOf(object value) =>
        value is List<string> list ? new List<string>(list) : value;

    private static bool Same(object a, object b)
    {
        if (a is List<string> one && b is List<string> two)
        {
            // Order matters and strings compare ordinally: ["a","b"] and ["b","a"] differ.
            return one.Count == two.Count && !one.Where((t, i) => t != two[i]).Any();
        }
        if (a is double x && b is double y)
        {
            // A 1e-9 tolerance absorbs rounding noise; a boxed int against a boxed double falls
            // through to Equals and counts as changed.
            return Math.Abs(x - y) < 1e-9;
        }
        return Equals(a, b);
    }
}

/// <summary>Группа полей одной проверки в окне настроек.</summary>
public sealed class CheckSettings
{
    internal CheckSettings(string checkId, IEnumerable<SettingField> fields, Func<AuditSettings, string> preview)
    {
        CheckId = checkId;
        // A null field list becomes an empty list.
        Fields = fields?.ToList() ?? new List<SettingField>();
        PreviewOf = preview;
    }

    public string CheckId { get; }
    public List<SettingField> Fields { get; }
    public Func<AuditSettings, string> PreviewOf { get; }
}
