/*
 * Russian noun forms by number: Of picks the form from the last two digits, and the helpers prefix
 * the number to the chosen word.
 */
using System.Globalization;

namespace Brasanix.Module.FamilyAudit.Ui;

/// <summary>Русские слова по числу: 1 объект, 2 объекта, 5 объектов.</summary>
internal static class Plurals
{
    internal static string Of(int n, string one, string few, string many)
    {
        var mod100 = n % 100;
        var mod10 = n % 10;
        // 11–14 take the "many" form whatever the last digit is: 21 gives one, 22 gives few, 112
        // gives many.
        if (mod100 >= 11 && mod100 <= 14)
        {
            return many;
        }
        if (mod10 == 1)
        {
            return one;
        }
        if (mod10 >= 2 && mod10 <= 4)
        {
            return few;
        }
        return many;
    }

    internal static string Objects(int n) => n + " " + Of(n, "объект", "объекта", "объектов");
    internal static string Findings(int n) => n + " " + Of(n, "находка", "находки", "находок");
    /// <summary>
    /// The few and many forms are the same word here.
    /// </summary>
    internal static string Groups(int n) => n + " " + Of(n, "группе", "группах", "группах");

    /// <summary>
    /// Below ten one optional decimal is shown with the culture's separator, e.g. 2.5 → "2.5 с";
    /// from ten up the value is rounded, e.g. 12.7 → "13 с".
    /// </summary>
    internal static string Seconds(double value) =>
        value.ToString(value < 10 ? "0.#" : "0", CultureInfo.CurrentCulture) + " с";
}
