/*
 * Three WPF value converters for bindings: an inverted bool-to-visibility mapping, a bool
 * negation, and an icon name resolved to geometry through `BrasanixIcons.Of`.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Brasanix.Core.Ui;

/// <summary>
/// Видимостный конвертер, инвертированный: true → Collapsed, иначе Visible.
/// </summary>
public sealed class NotVisibleConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only a boxed true collapses; false, null or any non-bool value gives Visible.
        return value is true ? Visibility.Collapsed : Visibility.Visible;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Both Hidden and Collapsed map back to true.
        return value is Visibility v && v != Visibility.Visible;
    }
}

/// <summary>
/// Bool-inverter: false ↔ true.
/// </summary>
public sealed class NotBoolConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Null or a non-bool value counts as not true and yields true.
        return value is not true;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value is not true;
    }
}

/// <summary>
/// Имя иконки → геометрия.
/// </summary>
public sealed class IconNameConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A non-string value reaches `Of` as null.
        return BrasanixIcons.Of(value as string);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // One-way only; a two-way binding through this converter throws on write-back.
        throw new NotSupportedException();
    }
}
