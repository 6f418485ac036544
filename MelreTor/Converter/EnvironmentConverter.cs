/*
 * A one-way WPF binding converter that ignores its input and yields "x64" or "x86" from the
 * current process's bitness.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace MelreTor.Converter;

public class EnvironmentConverter : IValueConverter
{
    #region Implementation of IValueConverter

    object IValueConverter.Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return Environment.Is64BitProcess ? "x64" : "x86";
    }

    object IValueConverter.ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Binding.DoNothing leaves the source untouched, so nothing is written back.
        return Binding.DoNothing;
    }

    #endregion
}
