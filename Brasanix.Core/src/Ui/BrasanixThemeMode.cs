/*
 * Three theme modes in declared order: Auto, Light, then Dark.
 */
namespace Brasanix.Core.Ui;

public enum BrasanixThemeMode
{
    Auto,
    Light,
    Dark
}
