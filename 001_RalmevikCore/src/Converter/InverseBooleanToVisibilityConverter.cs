/*
 * Maps a bool to a WPF Visibility with the sense flipped, so an element shows while the flag is
 * false and collapses while it is true. ConvertBack reverses the mapping.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace Ralmevik.Core.Converter
{
    /// <summary>
    /// Inverts a boolean value to Visibility.Collapsed when true, and Visibility.Visible when false.
    /// </summary>
    public class InverseBooleanToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is bool isBusy)
            {
                return isBusy ? Visibility.Collapsed : Visibility.Visible;
            }
            // Input that is not a bool, null included, falls back to Visible, so the element stays
            // shown.
            return Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is Visibility visibility)
            {
                return visibility != Visibility.Visible;
            }
            return false;
        }
    }
}
