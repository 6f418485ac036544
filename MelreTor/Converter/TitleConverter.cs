/*
 * A one-way WPF binding converter that prefixes the bound value with a fixed title; ConvertBack
 * returns Binding.DoNothing.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace MelreTor.Converter;

public class TitleConverter : IValueConverter
{
    #region Implementation of IValueConverter

    object? IValueConverter.Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // A null value becomes "No Title Specified"; any other value is appended through its
        // string form.
        return "CefSharp.MinimalExample.Wpf - " + (value ?? "No Title Specified");
    }

    object? IValueConverter.ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
    {
        return Binding.DoNothing;
    }

    #endregion
}
