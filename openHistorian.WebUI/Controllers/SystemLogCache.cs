using System;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Gemstone;
using Gemstone.Configuration;
using Gemstone.Diagnostics;
using Gemstone.IO;
using Gemstone.StringExtensions.StringMatcher;
using ServiceInterface;

namespace openHistorian.WebUI.Controllers;

/// <summary>
/// Caches service log messages and streams them to web socket clients.
/// </summary>
public static class SystemLogCache
{
    #region [ Members ]

    // Cached log messages, oldest first
    private static readonly ConcurrentQueue<UILogMessage> s_queue;

    private static IServiceCommands? s_serviceCommands;
    private static bool s_initialized;

    #endregion

    #region [ Constructors ]

    static SystemLogCache()
    {
        s_queue = new();
    }

    #endregion

    #region [ Properties ]

    /// <summary>
    /// Read in cache size or return a fallback value.
    /// </summary>
    private static int MaxCachedMessages
    {
        get
        {
            try
            {
                return Settings.Default["System"].DefaultMaxCachedLogMessages;
            }
            catch (Exception ex)
            {
                Logger.SwallowException(ex);
                // Used whenever the setting cannot be read, so trimming still has a bound.
                return 500; // fall back a lower number
            }
        }
    }

    #endregion

    #region [ Methods ]

    /// <summary>
    /// Initialize the class to begin caching console log.
    /// </summary>
    /// <param name="serviceCommands"><see cref="IServiceCommands"/> to subscribe for message updates.</param>
    public static void Initialize(IServiceCommands serviceCommands)
    {
        // Only the first call subscribes; later calls are ignored, even with a different
        // serviceCommands.
        if (s_initialized)
            return;

        s_serviceCommands = serviceCommands;
        s_initialized = true;

        serviceCommands.StatusMessage += OnLogMessage;
    }

    private static void OnLogMessage(object? sender, EventArgs<UILogMessage> e)
    {
        // Blank messages are neither cached nor counted toward the limit.
        if (string.IsNullOrWhiteSpace(e.Argument.Message))
            return;

        // The oldest entries are then dropped, and the limit is reread on each pass, so a lowered
        // setting trims several at once.
        s_queue.Enqueue(e.Argument);

        // If we hit the max length then remove the oldest entry
        while (s_queue.Count > MaxCachedMessages)
            s_queue.TryDequeue(out _);
    }

    /// <summary>
    /// The webservice for sending console log.
    /// </summary>
    /// <param name="webSocket"><see cref="WebSocket"/> for the websocket connection tied to this method.</param>
    /// <param name="cancellationToken"><see cref="CancellationToken"/> used to cancel the operation if it is still processing.</param>
    /// <param name="filter">Defines a filter to match specific parts of a source name.</param>
    /// <param name="minLevel">Filter to define the minimum log level you would like to see logs from.</param>
    /// <param name="prefixSource">Flag that marks if the logs should be prefixed with the source.</param>
    public static async Task StreamLogs(WebSocket webSocket, CancellationToken cancellationToken,
        StringMatcher? filter = null, MessageLevel minLevel = MessageLevel.Info, bool prefixSource = false)
    {
        // Before Initialize there is nothing to subscribe to, so the call ends without sending.
        if (s_serviceCommands is null)
            return;

        ConcurrentQueue<UILogMessage> liveQueue = new();

        void EnqueueIfIncluded(UILogMessage msg)
        {
            if (msg.Level < minLevel)
                return;

            if (filter is null || filter.IsMatch(msg.Source))
                liveQueue.Enqueue(msg);
        }

        // Cached messages are copied before subscribing, so a message raised between the copy and
        // the subscription is not sent.
        foreach (UILogMessage cached in s_queue)
        {
            if (cached.Level < minLevel)
                continue;

            if (filter is null || filter.IsMatch(cached.Source))
                liveQueue.Enqueue(cached);
        }

        s_serviceCommands.StatusMessage += OnStatusMessage;

        try
        {
            while (webSocket.State == WebSocketState.Open && !cancellationToken.IsCancellationRequested)
            {
                if (!liveQueue.TryDequeue(out UILogMessage? msg))
                {
                    // On cancellation the delay throws, and the finally block still unsubscribes.
                    await Task.Delay(250, cancellationToken); // Poll interval
                    continue;
                }

                // A new message is built so the cached one stays unchanged; Source "Pump" with
                // Message "started" sends "Pump started".
                UILogMessage toSend = prefixSource && !string.IsNullOrEmpty(msg.Source)
                    ? new UILogMessage
                    {
                        Source = msg.Source,
                        Message = $"{msg.Source} {msg.Message}",
                        TimeStamp = msg.TimeStamp,
                        Level = msg.Level,
                    }
                    : msg;

                byte[] bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(toSend));

                await webSocket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true,
                    cancellationToken);
            }
        }
        finally
        {
            // Detaches the handler however the loop ends, so a closed socket stops collecting
            // messages.
            s_serviceCommands.StatusMessage -= OnStatusMessage;
        }

        return;

        void OnStatusMessage(object? sender, EventArgs<UILogMessage> e)
        {
            if (string.IsNullOrWhiteSpace(e.Argument.Message))
                return;

            EnqueueIfIncluded(e.Argument);
        }
    }

    #endregion
}
