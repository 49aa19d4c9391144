// Stand-in for the outside library's string matcher (Gemstone.StringExtensions.StringMatcher): a wildcard pattern.

using System.Text.RegularExpressions;

namespace Gemstone.StringExtensions.StringMatcher;

/// <summary>
/// Matches text against a pattern in which <c>*</c> stands for any run of characters and <c>?</c> for one
/// (case-insensitive).
/// </summary>
public class StringMatcher(string pattern)
{
    private readonly Regex m_regex = new($"^{Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".")}$", RegexOptions.IgnoreCase | RegexOptions.Singleline);

    public bool IsMatch(string? value) => m_regex.IsMatch(value ?? "");
}
