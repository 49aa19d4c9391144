using System.ComponentModel;

namespace GemstoneProxyAdapters;

/// <summary>
/// Runs the islanding detector (<c>IslandingAdapter.IslandingDetection</c>) on the remote proxy host: an example
/// of a proxy adapter. Its connection string is the detector's; its outputs come back through
/// <see cref="STTPSubscriberProxy"/>.
/// </summary>
[Description("Islanding Detection Proxy: runs the islanding detector on the remote proxy host.")]
public class IslandingDetectionProxy : ProxyActionAdapterBase
{
    /// <inheritdoc />
    public override string RemoteAssemblyName => "IslandingAdapter";

    /// <inheritdoc />
    public override string RemoteTypeName => "IslandingAdapter.IslandingDetection";
}
