// Stand-in for the outside library's display label (Gemstone.ComponentModel.DataAnnotations.LabelAttribute).

namespace Gemstone.ComponentModel.DataAnnotations;

/// <summary>
/// Gives a member the label the user interface shows.
/// </summary>
[AttributeUsage(AttributeTargets.All)]
public sealed class LabelAttribute : Attribute
{
    public LabelAttribute(string label)
    {
    }
}
