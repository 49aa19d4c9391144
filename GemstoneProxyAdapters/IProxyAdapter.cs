using Gemstone.Timeseries.Adapters;

// ReSharper disable once CheckNamespace
namespace GemstoneProxyAdapters;

/// <summary>
/// Defines common functionality for proxy adapter implementations.
/// </summary>
public interface IProxyAdapter : IAdapter
{
    /// <summary>
    /// Gets the full name of the remote host adapter assembly name.
    /// </summary>
    string RemoteAssemblyName { get; }

    /// <summary>
    /// Gets the full name of the remote host adapter type.
    /// </summary>
    string RemoteTypeName { get; }
}
