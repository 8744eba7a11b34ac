/*
 * Three WPF value converters for XAML bindings: boolean negation, hiding an element on true, and
 * hiding an element on null.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Ralrotix.Desktop.Infrastructure;

public sealed class InverseBoolConverter : IValueConverter
{
    /// <summary>
    /// Anything other than a bool true, including null, converts to true.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => !(value is bool b && b);
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => !(value is bool b && b);
}

public sealed class InverseBoolToVisibilityConverter : IValueConverter
{
    /// <summary>
    /// True becomes Collapsed, which removes the element from layout; any other value stays
    /// Visible.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is bool b && b ? Visibility.Collapsed : Visibility.Visible;
    /// <summary>
    /// This converter works one way only, so ConvertBack throws.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

public sealed class NullToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is null ? Visibility.Collapsed : Visibility.Visible;
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
