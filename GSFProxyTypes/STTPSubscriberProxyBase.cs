using Gemstone.Diagnostics;
using Gemstone.IO.Parsing;
using Gemstone.Threading;
using Gemstone.Timeseries.Adapters;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;

namespace GSFProxyTypes;

/// <summary>
/// Represents a base class for STTP subscriber proxies that can be inherited
/// to implement front-end connectivity with GSF based data consumers.
/// </summary>
[SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "<Pending>")]
public abstract class STTPSubscriberProxyBase : sttp.DataSubscriber
{
    #region [ Fields ]

    // Constants

    // Default RPC timeout, in seconds
    private const int DefaultRPCTimeout = 60;

    // Fields
    private readonly KeyedSignal<uint, RPCPackage> m_signaler;
    /// <summary>
    /// Derived from RPCTimeout in Initialize, so it stays zero until Initialize has run.
    /// </summary>
    private TimeSpan m_rpcTimeout;
    /// <summary>
    /// Counter for call IDs, advanced only through GetNextCallID.
    /// </summary>
    private uint m_callID;
    private bool m_disposed;
    private static STTPSubscriberProxyBase? s_instance;

    #endregion

    #region [ Constructors ]

    /// <summary>
    /// Creates a new instance of the <see cref="STTPSubscriberProxyBase"/> class.
    /// </summary>
    protected STTPSubscriberProxyBase()
    {
        // Store reference to singleton instance
        s_instance ??= this;
        // Pairs each outstanding call ID with the response package that will complete its waiting
        // task.
        m_signaler = new();
    }

    #endregion

    #region [ Properties ]

    /// <summary>
    /// Read from Settings in Initialize; a missing or non-integer value falls back to 60 seconds.
    /// </summary>
    [ConnectionStringParameter]
    [Description("Defines the RPC timeout, in seconds, used when waiting for a response from the remote STTP subscriber.")]
    [DefaultValue(DefaultRPCTimeout)]
    public int RPCTimeout { get; set; }

    /// <summary>
    /// Gets the singleton instance of the <see cref="STTPSubscriberProxyBase"/> class.
    /// </summary>
    internal static STTPSubscriberProxyBase? Instance => s_instance;

    /// <summary>
    /// Gets or sets the data source available to this <see cref="STTPSubscriberProxyBase"/>.
    /// </summary>
    public override System.Data.DataSet? DataSource
    {
        get => base.DataSource;
        set
        {
            // During adapter initialization the parameterized connection string
            // is applied and typically triggers a DataSource assignment; then the
            // adapter assigns an identical DataSource instance back. Skip redundant
            // assignments to avoid duplicate downstream processing.
            if (EqualityComparer<System.Data.DataSet?>.Default.Equals(DataSource, value))
                return;

            // The remote side is told to refresh only after the new DataSource is stored, so the
            // refresh sees the new metadata.
            base.DataSource = value;

            // Update available metadata at remote subscriber
            if (CommandChannelConnected)
                SendServerCommand(sttp.ServerCommand.UserCommand00, null);
        }
    }

    #endregion

    #region [ Methods ]

    /// <summary>
    /// Releases the unmanaged resources used by the <see cref="STTPSubscriberProxyBase"/> object
    /// and optionally releases the managed resources.
    /// </summary>
    /// <param name="disposing">True to release both managed and unmanaged resources; False to release only unmanaged resources.</param>
    protected override void Dispose(bool disposing)
    {
        if (m_disposed)
            return;

        try
        {
            // Remove reference to our singleton instance
            Interlocked.CompareExchange(ref s_instance, null, this);

            // The signaler is managed, so it is disposed only on an explicit Dispose and not from
            // a finalizer.
            if (disposing)
                m_signaler.Dispose();
        }
        finally
        {
            m_disposed = true;
            base.Dispose(disposing); // Call base class Dispose().
        }
    }

    /// <summary>
    /// Initializes <see cref="STTPSubscriberProxyBase"/>.
    /// </summary>
    public override void Initialize()
    {
        // Settings are available only after base initialization, so the timeout has to be read
        // afterwards.
        base.Initialize();

        // Define RPC timeout setting only after settings have been initialized; this value
        // is not considered a true adapter connection string setting since it can be used to
        // control how long a subscriber will wait for a remote proxy RPC function to respond.
        // Then again, this "connection string" setting is only useful for proxy assemblies...
        if (Settings.TryGetValue(nameof(RPCTimeout), out string? setting) && int.TryParse(setting, out int timeout))
            RPCTimeout = timeout;
        else
            RPCTimeout = DefaultRPCTimeout;

        // For example, RPCTimeout = 60 gives a 60-second limit on each ExecuteRPCFunctionAsync
        // wait.
        m_rpcTimeout = TimeSpan.FromSeconds(RPCTimeout);

        // Allow some time for base classes and derived classes to complete initialization after being
        // inherited before sending requests from different library, e.g., publisher proxy side adapters
        Thread.Sleep(2000);
    }

    /// <summary>
    /// Executes a remote proxy RPC function on target STTP publisher proxy endpoint.
    /// </summary>
    /// <param name="value">RPC function request data to be serialized and sent to remote target.</param>
    /// <typeparam name="T">Strongly typed <see cref="ISerializableDataType"/> instance for serialized RPC request data.</typeparam>
    /// <returns>Strongly typed <see cref="ISerializableDataType"/> instance for deserialized RPC response data; <c>null</c> if request failed.</returns>
    /// <remarks>
    /// <typeparamref name="T"/> must have a type of <see cref="DataType"/> specified with a <see cref="SerializationTargetAttribute"/> that
    /// is then made available for use during serialization and deserialization.
    /// </remarks>
    /// <exception cref="ArgumentNullException">Thrown when <see cref="RPCPackage.DataType"/> specified in <paramref name="value"/>
    /// is not available for deserialization.</exception>
    /// <exception cref="ObjectDisposedException">Thrown when this subscriber was disposed while waiting for next response.</exception>
    public async Task<TResult?> ExecuteRPCFunctionAsync<T, TResult>(T value) where T : ISerializableDataType where TResult : ISerializableDataType, new()
    {
        // Call IDs are never 0, since 0 marks a one-way action that expects no reply.
        uint callID = GetNextCallID();
        RPCPackage request = DataTypeSerializer.Serialize(value, callID);

        // Need to limit waiting signal to configured time-out in case proxy side has not implemented awaiter for RPC request
        using CancellationTokenSource tokenSource = new(m_rpcTimeout);
        // The waiter is registered before the request is sent, so a very fast reply cannot arrive
        // before anyone is listening for it.
        Task<RPCPackage> signalTask = m_signaler.WaitAsync(callID, tokenSource.Token);

        if (!SendRPCRequest(request))
        {
            // Cancelling removes the waiter; the source that the throw disposes would never time
            // it out.
            tokenSource.Cancel();
            throw new IOException("Failed to send RPC request to remote STTP subscriber.");
        }

        // The token cancels this await when the timeout ends, so a reply that never comes ends the
        // call instead of hanging it.
        RPCPackage response = await signalTask;

        return DataTypeSerializer.Deserialize<TResult>(response);
    }

    /// <summary>
    /// Executes a remote proxy RPC action on target STTP publisher proxy endpoint - no response expected.
    /// </summary>
    /// <param name="value">RPC action request data to be serialized and sent to remote target.</param>
    /// <typeparam name="T">Strongly typed <see cref="ISerializableDataType"/> instance for serialized RPC request data.</typeparam>
    /// <remarks>
    /// <typeparamref name="T"/> must have a type of <see cref="DataType"/> specified with a <see cref="SerializationTargetAttribute"/> that
    /// is then made available for use during serialization and deserialization.
    /// </remarks>
    /// <exception cref="ArgumentNullException">Thrown when <see cref="RPCPackage.DataType"/> specified in <paramref name="value"/>
    /// is not available for deserialization.</exception>
    public void ExecuteRPCAction<T>(T value) where T : ISerializableDataType
    {
        // Call ID 0 tells the publisher not to reply; HandleExceptionResponse also stays silent
        // for it.
        RPCPackage request = DataTypeSerializer.Serialize(value, 0);

        if (!SendRPCRequest(request))
            throw new IOException("Failed to send RPC request to remote STTP subscriber.");
    }

    /// <summary>
    /// Sends a RPC request to the publisher endpoint.
    /// </summary>
    /// <param name="package">Request package.</param>
    /// <returns>True if the request was sent successfully, false otherwise.</returns>
    protected bool SendRPCRequest(RPCPackage package) => 
        CommandChannelConnected && SendServerCommand(sttp.ServerCommand.UserCommand01, package.BinaryImage());

    /// <summary>
    /// Handles the response received for a command sent from the subscriber.
    /// </summary>
    /// <param name="command">Command being handled.</param>
    /// <param name="response">Response to command.</param>
    /// <param name="buffer">An array of <see cref="T:System.Byte"/> to read response from.</param>
    /// <param name="startIndex">The starting position within <paramref name="buffer"/> to read from.</param>
    /// <param name="length">The length of data to read from <paramref name="buffer"/>.</param>
    protected override void OnReceivedUserCommandResponse(sttp.ServerCommand command, sttp.ServerResponse response, byte[] buffer, int startIndex, int length)
    {
        // Only RPC replies to UserCommand01 are routed to waiters; any other response is just
        // logged.
        switch (response)
        {
            case sttp.ServerResponse.UserResponse01 when command == sttp.ServerCommand.UserCommand01:
                try
                {
                    // A failure to parse the reply is logged, and any caller still waiting for it
                    // will time out.
                    RPCPackage package = new();
                    package.ParseBinaryImage(buffer, startIndex, length);

                    // A reply carrying call ID 0 has no waiter and is dropped.
                    if (package.CallID <= 0u)
                        break;

                    // Send back payload using proxied RPC call ID
                    if (!m_signaler.TrySignal(package.CallID, package))
                        OnStatusMessage(MessageLevel.Warning, $"RPC response for call ID \"{package.CallID:N0}\", {package.Payload.Length:N0}-byte \"{(DataType)package.DataType}\" data type, had no waiters. Callers may have timed out.");
                }
                catch (Exception ex)
                {
                    // The message names a request, but this catch handles replies received by the
                    // subscriber.
                    OnProcessException(MessageLevel.Warning, new InvalidOperationException($"Error parsing RPC package request: {ex.Message}", ex));
                }
                break;
            default:
                OnStatusMessage(MessageLevel.Warning, $"User response \"{response}\" for \"{command}\" not supported by {nameof(STTPSubscriberProxyBase)}");
                break;
        }

        // The base handler runs after the routing above, for every response.
        base.OnReceivedUserCommandResponse(command, response, buffer, startIndex, length);
    }

    /// <summary>
    /// Returns the next call ID and skips 0 when the counter wraps, e.g. 4294967295 + 1 wraps to 0
    /// and the next ID used is 1.
    /// </summary>
    private uint GetNextCallID()
    {
        // Interlocked keeps IDs unique when several threads start calls at the same time.
        uint callID = Interlocked.Increment(ref m_callID);

        if (callID == 0u)
            callID = GetNextCallID();

        return callID;
    }

    #endregion
}
