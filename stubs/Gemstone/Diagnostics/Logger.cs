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
    /// <summary>Raised for every message logged, after it is written to the console.</summary>
    public static event Action<MessageLevel, string>? MessageLogged;

    /// <summary>Writes a message to the console and raises <see cref="MessageLogged"/>.</summary>
    public static void Log(MessageLevel level, string message)
    {
        Console.WriteLine($"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}");
        MessageLogged?.Invoke(level, message);
    }

    /// <summary>Logs an exception that is otherwise ignored.</summary>
    public static void SwallowException(Exception ex) => Log(MessageLevel.Debug, $"Swallowed exception: {ex.Message}");
}
