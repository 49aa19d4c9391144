// Stand-in for the outside library's connection-string helpers (Gemstone.StringExtensions.StringExtensions
// ParseKeyValuePairs, JoinKeyValuePairs): "key=value; key2={value; with delimiters}".

using System.Text;

namespace Gemstone.StringExtensions;

/// <summary>
/// String helpers.
/// </summary>
public static partial class StringExtensions
{
    /// <summary>
    /// Parses "key=value" pairs separated by <paramref name="parameterDelimiter"/> into a case-insensitive
    /// dictionary; a value wrapped in <paramref name="startValueDelimiter"/>/<paramref name="endValueDelimiter"/>
    /// (nesting allowed) keeps the delimiters inside it. Keys and values are trimmed; a later key wins.
    /// </summary>
    public static Dictionary<string, string> ParseKeyValuePairs(this string? value, char parameterDelimiter = ';', char keyValueDelimiter = '=', char startValueDelimiter = '{', char endValueDelimiter = '}')
    {
        Dictionary<string, string> pairs = new(StringComparer.OrdinalIgnoreCase);

        if (string.IsNullOrWhiteSpace(value))
            return pairs;

        List<string> parameters = [];
        StringBuilder parameter = new();
        int depth = 0;

        foreach (char c in value)
        {
            if (c == startValueDelimiter)
                depth++;
            else if (c == endValueDelimiter && depth > 0)
                depth--;

            if (c == parameterDelimiter && depth == 0)
            {
                parameters.Add(parameter.ToString());
                parameter.Clear();
            }
            else
            {
                parameter.Append(c);
            }
        }

        parameters.Add(parameter.ToString());

        foreach (string text in parameters)
        {
            int index = text.IndexOf(keyValueDelimiter);

            if (index < 0)
                continue;

            string key = text[..index].Trim();
            string item = text[(index + 1)..].Trim();

            if (item.Length > 1 && item[0] == startValueDelimiter && item[^1] == endValueDelimiter)
                item = item[1..^1];

            if (key.Length > 0)
                pairs[key] = item;
        }

        return pairs;
    }

    /// <summary>
    /// Joins pairs into "key=value; key2=value2", wrapping a value that holds a delimiter in
    /// <paramref name="startValueDelimiter"/>/<paramref name="endValueDelimiter"/> so that
    /// <see cref="ParseKeyValuePairs"/> reads it back.
    /// </summary>
    public static string JoinKeyValuePairs(this Dictionary<string, string> pairs, char parameterDelimiter = ';', char keyValueDelimiter = '=', char startValueDelimiter = '{', char endValueDelimiter = '}')
    {
        char[] delimiters = [parameterDelimiter, keyValueDelimiter, startValueDelimiter, endValueDelimiter];

        return string.Join($"{parameterDelimiter} ", pairs.Select(pair =>
            $"{pair.Key}{keyValueDelimiter}{(pair.Value.IndexOfAny(delimiters) >= 0 ? $"{startValueDelimiter}{pair.Value}{endValueDelimiter}" : pair.Value)}"));
    }
}
