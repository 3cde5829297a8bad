/*
 * Maps a bound value to Visibility: only a boxed true yields Visible, while false, null or any
 * non-bool value yields Collapsed.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;

namespace Synenor.Desktop.Controls;

public sealed class BooleanVisibilityConverter : IValueConverter
{
    public object Convert(
        object value,
        Type targetType,
        object parameter,
        string language)
    {
        return value is bool and true
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    public object ConvertBack(
        object value,
        Type targetType,
        object parameter,
        string language)
    {
        // Only one-way bindings can use this converter.
        throw new NotSupportedException();
    }
}
