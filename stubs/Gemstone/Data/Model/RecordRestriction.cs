// Stand-in for the outside library's record filter (Gemstone.Data.Model.RecordRestriction).

namespace Gemstone.Data.Model;

/// <summary>
/// A filter expression whose <c>{n}</c> placeholders are bound to <see cref="Parameters"/>.
/// </summary>
public class RecordRestriction(string filterExpression, params object?[] parameters)
{
    public string FilterExpression { get; } = filterExpression;

    public object?[] Parameters { get; } = parameters;

    /// <summary>Joins two restrictions with AND, renumbering the second one's placeholders.</summary>
    public static RecordRestriction? operator +(RecordRestriction? left, RecordRestriction? right)
    {
        if (left is null || right is null)
            return left ?? right;

        string expression = right.FilterExpression;

        for (int i = right.Parameters.Length - 1; i >= 0; i--)
            expression = expression.Replace($"{{{i}}}", $"{{{i + left.Parameters.Length}}}");

        return new RecordRestriction($"({left.FilterExpression}) AND ({expression})", [.. left.Parameters, .. right.Parameters]);
    }
}
