// Stand-in for the outside library's logging (Gemstone.Diagnostics.Logger): messages go to the console.

namespace Gemstone.Diagnostics;

/// <summary>
/// Levels of a logged message.
/// </summary>
public enum MessageLevel
{
    Debug,
    Info,
    Warning,
    Error,
    Critical
}

/// <summary>
/// Logs messages of the program.
/// </summary>
public static partial class Logger
{
    /// <summary>Raised for every message logged, after it is written to the console, with the line as written.</summary>
    public static event Action<MessageLevel, string>? MessageLogged;

    /// <summary>Raised with <see cref="MessageLogged"/>: the message apart from its source (an adapter's name; null: the program).</summary>
    public static event Action<MessageLevel, string, string?>? SourceMessageLogged;

    /// <summary>
    /// Writes a message of <paramref name="source"/> (an adapter's name; null: the program) to the console, as
    /// <c>[source] message</c>, and raises the events.
    /// </summary>
    public static void Log(MessageLevel level, string message, string? source = null)
    {
        string line = source is null ? message : $"[{source}] {message}";
        Console.WriteLine($"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss.fff} [{level}] {line}");
        MessageLogged?.Invoke(level, line);
        SourceMessageLogged?.Invoke(level, message, source);
    }

    /// <summary>Logs an exception that is otherwise ignored.</summary>
    public static void SwallowException(Exception ex) => Log(MessageLevel.Debug, $"Swallowed exception: {ex.Message}");
}
