/*
 * A read-only wrapper that exposes a `Finding`'s fields as strings for table binding. `Matches`
 * filters rows for search: an empty or whitespace query matches every row. Otherwise it looks for
 * a case-insensitive, current-culture substring in six fields, and a null field never matches.
 */
using System;
using System.Windows;

namespace Brasanix.Core.Ui;

/// <summary>
/// Одна строка таблицы отчета.
/// Оболочка над <see cref="Finding"/> для привязки в таблице.
/// </summary>
public sealed class FindingRow
{
    internal FindingRow(Finding finding) => Finding = finding;

    public Finding Finding { get; }

    public string SeverityText => CheckReport.Label(Finding.Severity);
    public string Check        => Finding.CheckTitle;
    public string Group        => Finding.Group;
    /// <summary>
    /// `Target` may be null, which makes `Object` and `Category` null as well.
    /// </summary>
    public string Object      => Finding.Target?.ToString();
    public string Category    => Finding.Target?.CategoryName;
    public string Message     => Finding.Message;
    public string Details     => Finding.Details;

    /// <summary>
    /// Non-fixable findings show an empty cell rather than a "no" text.
    /// </summary>
    public string FixText => Finding.Fixable ? "есть" : string.Empty;

    internal bool Matches(string query)
    {
        if (string.IsNullOrWhiteSpace(query)) return true;
        return Contains(Message, query)
            || Contains(Object, query)
            || Contains(Check, query)
            || Contains(Details, query)
            || Contains(Category, query)
            || Contains(Finding.Target?.FamilyName, query);
    }

    private static bool Contains(string value, string query)
    {
        return value is not null && value.IndexOf(query, StringComparison.CurrentCultureIgnoreCase) >= 0;
    }
}
