// Stand-in for MaterialDesignThemes.Wpf: the PackIcon control the toast shows, reachable from XAML
// through the library's namespace URI. It holds its Kind but draws no glyph.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]

namespace MaterialDesignThemes.Wpf
{
    public enum PackIconKind
    {
        Close,
        CheckCircle,
        Warning,
        CloseCircle,
        Info,
    }

    public class PackIcon : Control
    {
        public static readonly DependencyProperty KindProperty =
            DependencyProperty.Register(nameof(Kind), typeof(PackIconKind), typeof(PackIcon));

        public PackIconKind Kind
        {
            get => (PackIconKind)GetValue(KindProperty);
            set => SetValue(KindProperty, value);
        }
    }
}
