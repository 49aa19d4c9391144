using GSFProxyTypes;
using Gemstone.IO.Parsing;
using sttp;
using System.Diagnostics.CodeAnalysis;

namespace GSFProxyTypes;

/// <summary>
/// Represents a base class for STTP publisher proxies that can be inherited
/// to implement back-end connectivity with GSF based data sources.
/// </summary>
[SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "<Pending>")]
public abstract class STTPPublisherProxyBase : DataPublisher
{
    /// <summary>
    /// Guards Dispose so the singleton release and the base disposal run at most once per instance.
    /// </summary>
    private bool m_disposed;
    private static STTPPublisherProxyBase? s_instance;

    /// <summary>
    /// Creates a new instance of the <see cref="STTPPublisherProxyBase"/> class.
    /// </summary>
    protected STTPPublisherProxyBase()
    {
        // Store reference to singleton instance
        s_instance ??= this;
    }

    /// <summary>
    /// Gets a reference to the singleton instance of the STTP publisher proxy.
    /// </summary>
    internal static STTPPublisherProxyBase? Instance => s_instance;

    /// <summary>
    /// Releases the unmanaged resources used by the <see cref="STTPPublisherProxyBase"/> object
    /// and optionally releases the managed resources.
    /// </summary>
    /// <param name="disposing">True to release both managed and unmanaged resources; False to release only unmanaged resources.</param>
    protected override void Dispose(bool disposing)
    {
        // A repeated Dispose call returns here without touching the singleton or the base class a
        // second time.
        if (m_disposed)
            return;

        try
        {
            // Remove reference to our singleton instance
            Interlocked.CompareExchange(ref s_instance, null, this);
        }
        finally
        {
            // Set in finally so that even if clearing the singleton throws, the instance is still
            // marked disposed and the base still disposes.
            m_disposed = true;
            base.Dispose(disposing); // Call base class Dispose().
        }
    }

    /// <summary>
    /// Sends a response to a RPC request from the subscriber node.
    /// </summary>
    /// <param name="clientID">Client ID of the sender.</param>
    /// <param name="package">Response package.</param>
    /// <returns>True if the response was sent successfully, false otherwise.</returns>
    protected bool SendRPCResponse(Guid clientID, RPCPackage package) => SendClientResponse(clientID, ServerResponse.UserResponse01, ServerCommand.UserCommand01, package.BinaryImage());

    /// <summary>
    /// Handles an exception response for a client.
    /// </summary>
    /// <param name="error">Exception to send to client.</param>
    /// <param name="clientID">Client ID of the sender.</param>
    /// <param name="callID">RPC call ID.</param>
    /// <typeparam name="T">Exception type.</typeparam>
    /// <returns>True if the response was sent successfully, false otherwise.</returns>
    protected bool HandleExceptionResponse<T>(T error, Guid clientID, uint callID) where T : Exception
    {
        // Every error is reported locally first, including those for one-way calls that get no
        // reply.
        OnProcessException(Gemstone.Diagnostics.MessageLevel.Warning, error);

        // Call ID 0 marks a one-way action whose caller awaits nothing, so there is no one to send
        // the exception to.
        if (callID == 0u)
            return true;

        // A failure while building or sending the exception reply is reported and turned into
        // false rather than thrown back into the command handler.
        try
        {
            // Send exception response
            ExceptionDataType exceptionValue = new()
            {
                TypeName = error.GetType().FullName ?? typeof(T).FullName ?? "System.Exception",
                ErrorMessage = error.Message,
            };

            // The exception travels as an ordinary RPC reply under the caller's call ID, so the
            // waiting subscriber is released with an error instead of timing out.
            RPCPackage exceptionPackage = new()
            {
                CallID = callID,
                DataType = (ushort)DataType.Exception,
                Payload = exceptionValue.BinaryImage()
            };

            // Send exception response package to the client
            return SendRPCResponse(clientID, exceptionPackage);
        }
        catch (Exception ex)
        {
            // Wrapped so the log shows both that sending the reply failed and the underlying
            // cause.
            OnProcessException(Gemstone.Diagnostics.MessageLevel.Warning, new InvalidOperationException($"Error sending exception response in STTPPublisherProxyBase: {ex.Message}", ex));
            return false;
        }
    }

    /// <summary>
    /// Invokes when user command is received from subscriber.
    /// </summary>
    /// <param name="connection">Client connection.</param>
    /// <param name="command">Command to process.</param>
    /// <param name="buffer">Buffer containing command data.</param>
    /// <param name="startIndex">Start index into buffer.</param>
    /// <param name="length">Length of data in buffer.</param>
    protected override void HandleUserCommand(SubscriberConnection connection, ServerCommand command, byte[] buffer, int startIndex, int length)
    {
        // UserCommand00 asks for a metadata refresh and UserCommand01 carries an RPC package;
        // every other user command is only logged as unsupported.
        switch (command)
        {
            case ServerCommand.UserCommand00:
                // The metadata refresh is forwarded to the subscriber singleton in this process;
                // it is skipped when no subscriber exists.
                STTPSubscriberProxyBase.Instance?.RefreshMetadata();
                break;
            case ServerCommand.UserCommand01:
                try
                {
                    // A malformed package lands in the catch below and is logged, so one bad
                    // request does not break the command channel.
                    RPCPackage package = new();
                    package.ParseBinaryImage(buffer, startIndex, length);

                    // A false return means no derived handler took the request; the caller may
                    // then wait until its RPC timeout.
                    if (!HandleRPCRequest(connection.ClientID, package))
                        OnStatusMessage(Gemstone.Diagnostics.MessageLevel.Warning, $"RPC request for call ID \"{package.CallID:N0}\", {package.Payload.Length:N0}-byte \"{(DataType)package.DataType}\" data type, was not handled by {GetType().Name}");
                }
                catch (Exception ex)
                {
                    OnProcessException(Gemstone.Diagnostics.MessageLevel.Warning, new InvalidOperationException($"Error parsing RPC package request in STTPPublisherProxyBase: {ex.Message}", ex));
                }
                break;
            default:
                OnStatusMessage(Gemstone.Diagnostics.MessageLevel.Warning, $"User command \"{command}\" not supported by {nameof(STTPPublisherProxyBase)}");
                break;
        }

        // The base handler still runs for every user command, including the ones handled here.
        base.HandleUserCommand(connection, command, buffer, startIndex, length);
    }

    /// <summary>
    /// Handles an RPC request received in the <see cref="STTPPublisherProxyBase"/> from a remote STTP subscriber.
    /// </summary>
    /// <param name="clientID">Client ID of the sender.</param>
    /// <param name="package">RPC request package.</param>
    /// <returns>True if the request was handled, false otherwise.</returns>
    protected abstract bool HandleRPCRequest(Guid clientID, RPCPackage package);
}
