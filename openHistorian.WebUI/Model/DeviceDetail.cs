using Gemstone.Data.Model;

namespace openHistorian.Model;

/// <summary>
/// A device with the acronym of its parent (view DeviceDetail).
/// </summary>
public class DeviceDetail
{
    [PrimaryKey(true)]
    public int ID { get; set; }

    public int? ParentID { get; set; }

    public string? ParentAcronym { get; set; }

    public int AccessID { get; set; }

    public string Acronym { get; set; } = "";

    public string Name { get; set; } = "";

    public int? VendorDeviceID { get; set; }

    public bool Enabled { get; set; }
}
