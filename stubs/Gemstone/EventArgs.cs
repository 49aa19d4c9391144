// Stand-in for the outside library's generic event arguments (Gemstone.EventArgs<T>).

namespace Gemstone;

/// <summary>
/// Event arguments that carry one value.
/// </summary>
public class EventArgs<T>(T argument) : EventArgs
{
    public T Argument { get; } = argument;
}
