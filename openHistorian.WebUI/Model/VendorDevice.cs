using Gemstone.Data.Model;

namespace openHistorian.Model;

/// <summary>
/// A device model of a vendor.
/// </summary>
public class VendorDevice
{
    [PrimaryKey(true)]
    public int ID { get; set; }

    public int VendorID { get; set; }

    public string Name { get; set; } = "";

    public string? Description { get; set; }

    public string? URL { get; set; }
}
