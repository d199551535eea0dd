/*
 * Value converters for the views' bindings, each usable directly as a XAML markup extension
 * because ProvideValue returns the converter itself. They turn a collection into its first item or
 * into whether it has any items, invert a bool, total the online counts of a profile's servers,
 * and decode Base64 text into a bitmap. Only the bool inverter converts back; the others inherit a
 * ConvertBack that throws NotSupportedException.
 */
using System.Collections;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Imaging;
using Gml.Dto.Profile;

namespace Gml.Launcher.Core.Converters;

/// <summary>
/// A one-way converter that the views create with markup-extension syntax, e.g. {converters:BoolReverseConverter}.
/// </summary>
public abstract class OneWayConverter : MarkupExtension, IValueConverter
{
    /// <summary>
    /// Returning this instance lets markup-extension syntax create the converter in place, with no
    /// resource lookup.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider) => this;

    public abstract object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture);

    public virtual object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

public sealed class FirstElementConverter : OneWayConverter
{
    /// <summary>
    /// A non-enumerable or empty value gives null; a string counts as a sequence of its characters,
    /// so "ab" gives the char 'a'.
    /// </summary>
    public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is IEnumerable items ? items.Cast<object?>().FirstOrDefault() : null;
}

public sealed class HasElementsConverter : OneWayConverter
{
    /// <summary>
    /// Returns a boxed bool; null or a non-enumerable value gives false.
    /// </summary>
    public override object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is IEnumerable items && items.Cast<object?>().Any();
}

public sealed class BoolReverseConverter : OneWayConverter
{
    /// <summary>
    /// A non-bool value, null included, passes through unchanged, so the converter is its own
    /// inverse and ConvertBack simply reuses it.
    /// </summary>
    public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is bool flag ? !flag : value;

    public override object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        Convert(value, targetType, parameter, culture);
}

public sealed class SumServersOnlineConverter : OneWayConverter
{
    /// <summary>
    /// Null, or a value that is not a sequence of server DTOs, gives "0"; for example, servers with
    /// 3 and 5 online give "8", formatted with the binding's culture.
    /// </summary>
    public override object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        ((value as IEnumerable<ProfileServerReadDto>)?.Sum(server => server.Online) ?? 0).ToString(culture);
}

/// <summary>
/// Missing or broken image data gives no image.
/// </summary>
public sealed class Base64ToBitmapConverter : OneWayConverter
{
    public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Blank or non-string input gives no image before any decoding is tried.
        if (value is not string text || string.IsNullOrWhiteSpace(text)) return null;
        try
        {
            using var stream = new MemoryStream(System.Convert.FromBase64String(text));
            return new Bitmap(stream);
        }
        catch (Exception)
        {
            // Any failure, from malformed Base64 to bytes that are not an image, gives null
            // instead of throwing into the binding.
            return null;
        }
    }
}
