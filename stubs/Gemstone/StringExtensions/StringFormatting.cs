// Stand-in for the outside library's string helpers (Gemstone.StringExtensions.StringExtensions
// Interpolate, TruncateRight).

using System.Globalization;
using System.Text.RegularExpressions;

namespace Gemstone.StringExtensions;

public static partial class StringExtensions
{
    private static readonly Regex s_interpolationToken = new(@"\{(\w+)(?::([^{}]*))?\}");

    /// <summary>
    /// Replaces each <c>{Name}</c> or <c>{Name:format}</c> of <paramref name="value"/> with the property
    /// <c>Name</c> of <paramref name="parameters"/> (e.g. an anonymous object), formatted with the invariant
    /// culture; a token that names no property stays as it is.
    /// </summary>
    public static string Interpolate(this string value, object parameters) => s_interpolationToken.Replace(value, token =>
    {
        if (parameters.GetType().GetProperty(token.Groups[1].Value) is not { } property)
            return token.Value;

        object? item = property.GetValue(parameters);
        string? format = token.Groups[2].Success ? token.Groups[2].Value : null;
        return item is IFormattable formattable ? formattable.ToString(format, CultureInfo.InvariantCulture) : item?.ToString() ?? "";
    });

    /// <summary>Gets <paramref name="value"/> cut to at most <paramref name="length"/> characters, keeping its start.</summary>
    public static string TruncateRight(this string value, int length) => value.Length > length ? value[..Math.Max(length, 0)] : value;
}
