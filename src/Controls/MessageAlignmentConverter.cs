/*
 * Maps a bound value to horizontal alignment: a boxed true gives Left, while false, null or any
 * non-bool value gives Right.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;

namespace Synenor.Desktop.Controls;

public sealed class MessageAlignmentConverter : IValueConverter
{
    public object Convert(
        object value,
        Type targetType,
        object parameter,
        string language)
    {
        return value is bool and true
            ? HorizontalAlignment.Left
            : HorizontalAlignment.Right;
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
