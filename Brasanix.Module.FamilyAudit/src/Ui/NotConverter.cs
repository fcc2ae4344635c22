/*
 * WPF converter that inverts a bool, treating non-bool input as false: for a Visibility target,
 * true collapses and false shows; for any other target it returns the negation.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Brasanix.Module.FamilyAudit.Ui;

/// <summary>Обратный флаг: для видимости true прячет, для флага — отрицание.</summary>
public sealed class NotConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var flag = value is bool b && b;
        if (targetType == typeof(Visibility))
        {
            return flag ? Visibility.Collapsed : Visibility.Visible;
        }
        return !flag;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is Visibility visibility)
        {
            // Visible maps back to false; Collapsed and Hidden both map back to true.
            return visibility != Visibility.Visible;
        }
        return !(value is bool b && b);
    }
}
