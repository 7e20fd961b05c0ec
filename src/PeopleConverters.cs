/*
 * Exposes one converter for XAML bindings, which turns a sender address into a solid brush
 * coloured by ReadingHeader.AvatarColor.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace DesktopMail;

// XAML-facing converters.
public static class PeopleConverters
{
    public static IValueConverter Avatar { get; } = new AvatarBrushConverter();

    // Sender address → frozen brush in that sender's avatar colour.
    private sealed class AvatarBrushConverter : IValueConverter
    {
        public object Convert(object value, Type t, object p, CultureInfo c)
        {
            SolidColorBrush b = new SolidColorBrush(ReadingHeader.AvatarColor(value as string ?? ""));
            // Freezing makes the brush read-only, so WPF can use it across threads and skip change
            // tracking.
            b.Freeze();
            return b;
        }

        /// <summary>
        /// The conversion is one-way, and Binding.DoNothing leaves the bound source untouched.
        /// </summary>
        public object ConvertBack(object value, Type t, object p, CultureInfo c) => Binding.DoNothing;
    }
}
