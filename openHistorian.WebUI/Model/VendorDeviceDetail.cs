using Gemstone.Data.Model;

namespace openHistorian.Model;

/// <summary>
/// A vendor device with its vendor (view VendorDeviceDetail).
/// </summary>
public class VendorDeviceDetail
{
    [PrimaryKey(true)]
    public int ID { get; set; }

    public int VendorID { get; set; }

    public string VendorAcronym { get; set; } = "";

    public string VendorName { get; set; } = "";

    public string Name { get; set; } = "";

    public string? Description { get; set; }

    public string? URL { get; set; }
}
