// Stand-in for the outside library's log publishers (Gemstone.Diagnostics.Logger.CreatePublisher, LogPublisher,
// MessageClass, MessageFlags): a publisher's messages go to the program's log (the console).

namespace Gemstone.Diagnostics;

/// <summary>Class of the code that publishes a message.</summary>
public enum MessageClass
{
    Application
}

/// <summary>Flags of a published message.</summary>
[Flags]
public enum MessageFlags
{
    None = 0,
    PerformanceIssue = 1
}

public static partial class Logger
{
    /// <summary>Creates a publisher of messages from <paramref name="type"/>.</summary>
    public static LogPublisher CreatePublisher(Type type, MessageClass classification) => new(type);
}

/// <summary>
/// Publishes the messages of one type to the program's log.
/// </summary>
public class LogPublisher(Type type)
{
    public Type Type { get; } = type;

    /// <summary>Logs <paramref name="message"/> under <paramref name="eventName"/>, with the exception if there is one.</summary>
    public void Publish(MessageLevel level, MessageFlags flags, string eventName, string message, string? details = null, Exception? exception = null)
    {
        string text = $"{Type.Name} [{eventName}] {message}";

        if (exception is not null)
            text += $"{Environment.NewLine}{exception}";

        Logger.Log(level, text);
    }
}
