using Gemstone.Timeseries.Adapters;
using GSFProxyTypes;
using System;
using System.ComponentModel;

namespace GemstoneProxyAdapters;

/// <summary>
/// Defines a proxy publisher for <see cref="STTPSubscriberProxy"/>.
/// </summary>
[EditorBrowsable(EditorBrowsableState.Never)]
public class STTPPublisherProxy : STTPPublisherProxyBase
{
    /// <inheritdoc/>
    protected override bool HandleRPCRequest(Guid clientID, RPCPackage package)
    {
        // Every request is reported as handled, with no processing here.
        return true;
    }
}
