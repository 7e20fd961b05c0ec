/*
 * Maps an account address to a palette colour and exposes two one-way WPF converters: one wraps
 * that colour in a brush, the other picks a font weight from a boolean.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace DesktopMail;

// A stable colour per account: hash the address, pick from a fixed palette.
// Same address, same colour, every run; no config to maintain.
public static class AccountColour
{
    private static readonly Color[] Palette =
    [
        Color.FromRgb(0x00, 0x78, 0xD4), Color.FromRgb(0x10, 0x7C, 0x10), Color.FromRgb(0xCA, 0x50, 0x10),
        Color.FromRgb(0x87, 0x64, 0xB8), Color.FromRgb(0x00, 0x99, 0xBC), Color.FromRgb(0xC4, 0x31, 0x4B),
        Color.FromRgb(0x49, 0x82, 0x05), Color.FromRgb(0x8E, 0x56, 0x2E),
    ];

    public static Color For(string account)
    {
        int hash = 0;
        // Lowercasing makes case variants of an address share a colour; e.g. "ab" gives 97*31+98 =
        // 3105, and 3105 % 8 = 1 picks the second entry.
        foreach (char c in account.ToLowerInvariant())
            hash = hash * 31 + c;
        // The hash may overflow to negative, so masking the sign bit keeps the index in range.
        return Palette[(hash & 0x7fffffff) % Palette.Length];
    }

    public static readonly IValueConverter Brush = new Converter(v => new SolidColorBrush(For(v as string ?? "")));
    /// <summary>
    /// Only a boxed true yields Normal; false, null or any other value yields SemiBold.
    /// </summary>
    public static readonly IValueConverter Weight = new Converter(v => v is true
        ? System.Windows.FontWeights.Normal : System.Windows.FontWeights.SemiBold);

    private sealed class Converter(Func<object?, object?> f) : IValueConverter
    {
        public object? Convert(object? value, System.Type t, object? p, CultureInfo c) => f(value);
        /// <summary>
        /// Throwing here limits both converters to one-way bindings.
        /// </summary>
        public object ConvertBack(object? value, System.Type t, object? p, CultureInfo c) => throw new System.NotSupportedException();
    }
}
