using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using DesktopMail.Core;

namespace DesktopMail;

/// <summary>
/// The look of a message row in the mail lists: conditional formatting (MainWindow.FormattingEngine)
/// first, then unread and flagged. The parameter names the part: Background, Sender, SenderWeight,
/// Subject, Weight or Style. The first value is the row, the second the engine; for Background the
/// third is whether the row is selected. The other values only make the binding update.
/// </summary>
public sealed class MailFormatConverter : IMultiValueConverter
{
    public static readonly MailFormatConverter Instance = new();

    private static readonly Brush Ink = Frozen("#242424");
    private static readonly Brush UnreadSubject = Frozen("#0059A6");
    private static readonly Brush Selected = Frozen("#CCE4F7");
    private static readonly Brush FlagTint = Frozen("#FDF3F4");

    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        var row = values.Length > 0 ? values[0] as MailRow : null;
        var rule = row is not null && values.Length > 1 && values[1] is MailFormatEngine engine ? engine.Match(row) : null;
        bool unread = row is { IsRead: false };
        string? color = rule is null ? null : MailFormatEngine.Colors.GetValueOrDefault(rule.Color);
        return (parameter as string) switch
        {
            "Background" => values.Length > 2 && values[2] is true ? Selected
                : rule is not null && MailFormatEngine.Backgrounds.GetValueOrDefault(rule.Background) is { Length: > 0 } background ? Frozen(background)
                : row is { Flagged: true } ? FlagTint : Brushes.Transparent,
            "Sender" => color is { Length: > 0 } ? Frozen(color) : Ink,
            "SenderWeight" => rule is { Bold: true } ? FontWeights.Bold : unread ? FontWeights.SemiBold : FontWeights.Normal,
            "Subject" => color is { Length: > 0 } ? Frozen(color) : unread ? UnreadSubject : Ink,
            "Weight" => rule is { Bold: true } || unread ? FontWeights.Bold : FontWeights.Normal,
            "Style" => rule is { Italic: true } ? FontStyles.Italic : FontStyles.Normal,
            _ => DependencyProperty.UnsetValue,
        };
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();

    private static Brush Frozen(string color)
    {
        var brush = (Brush)new BrushConverter().ConvertFromString(color)!;
        brush.Freeze();
        return brush;
    }
}
