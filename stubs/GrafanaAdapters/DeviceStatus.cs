// Stand-in for the outside dashboard adapters' device-status model (GrafanaAdapters.Model.Database).

namespace GrafanaAdapters.Model.Database;

/// <summary>
/// The state of a device.
/// </summary>
public class DeviceStatus
{
    public int ID { get; set; }

    public string Name { get; set; } = "";
}
