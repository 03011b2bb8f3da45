/*
 * Converters for XAML bindings: visibility, negation, case-insensitive text equality, scaling by a
 * number, and a percent share of a width. VisConverter and NotConverter both read truth through
 * Truth.Of, so bool, text, number and collection follow the same rules. Only NotConverter converts
 * back, and only for a bool; the others leave the source untouched.
 */
using System.Collections;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Pulse.App;

/// <summary>
/// Visible when a value is truthy, collapsed otherwise: pass "not" as the parameter to invert. Bool, string,
/// number and collection, since a binding rarely gives a clean bool.
/// </summary>
public sealed class VisConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var on = Truth.Of(value);
        // "not" is matched in any case; any other parameter, or none, leaves the result
        // uninverted.
        if (parameter is string s && s.Equals("not", StringComparison.OrdinalIgnoreCase)) on = !on;
        return on ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Binding.DoNothing;
}

public sealed class NotConverter : IValueConverter
{
    /// <summary>
    /// Returns a bool, so a null value gives true.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => !Truth.Of(value);

    /// <summary>
    /// A non-bool value returns Binding.DoNothing, and the source keeps its value.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is bool b ? !b : Binding.DoNothing;
}

/// <summary>
/// True when the value's text equals the parameter's, ignoring case.
/// </summary>
public sealed class IsConverter : IValueConverter
{
    /// <summary>
    /// Values compare as text, so an enum value matches its name; with a null value and no
    /// parameter both sides are null, and the result is true.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => string.Equals(value?.ToString(), parameter?.ToString(), StringComparison.OrdinalIgnoreCase);

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Binding.DoNothing;
}

/// <summary>The value times the parameter.</summary>
public sealed class ScaleConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // The parameter is read with invariant culture, so "0.5" always uses a dot. Example: value
        // 40 with "0.5" gives 20.0; a value that is not IConvertible gives 0.
        var scale = parameter is null
            ? 1
            : System.Convert.ToDouble(parameter, CultureInfo.InvariantCulture);
        return (value is IConvertible c ? c.ToDouble(CultureInfo.InvariantCulture) : 0) * scale;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Binding.DoNothing;
}

/// <summary>
/// A share of a width: the first value as a percent, clamped to 0–100, of the second; zero when either is missing.
/// </summary>
public sealed class ShareWidthConverter : IMultiValueConverter
{
    /// <summary>
    /// Example: 25 of width 200 gives 50, and 150 clamps to 100 and gives 200. The width must
    /// arrive as a boxed double, so any other type gives 0.0; a negative width also gives 0.
    /// </summary>
    public object Convert(object[] values, Type targetType, object? parameter, CultureInfo culture)
        => values.Length >= 2
           && values[0] is IConvertible percent
           && values[1] is double width
            ? Math.Max(0, Math.Clamp(percent.ToDouble(CultureInfo.InvariantCulture), 0, 100) / 100 * width)
            : 0.0;

    public object[] ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo culture)
        => Array.Empty<object>();
}

/// <summary>A value read as true or false: strings and collections by being non-empty, numbers by not being zero.</summary>
internal static class Truth
{
    /// <summary>
    /// Only int, long and double are tested for zero; any other non-null value, such as a float,
    /// decimal or short zero, reads as true.
    /// </summary>
    public static bool Of(object? value) => value switch
    {
        null => false,
        bool b => b,
        string s => s.Length > 0,
        int i => i != 0,
        long l => l != 0,
        double d => d != 0,
        ICollection c => c.Count > 0,
        _ => true,
    };
}
