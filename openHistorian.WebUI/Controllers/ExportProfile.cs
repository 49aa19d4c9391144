namespace openHistorian.WebUI.Controllers;

/// <summary>
/// A user's saved settings of a data export, kept as one JSON file by <see cref="ExportProfileFileStore"/>.
/// </summary>
public class ExportProfile
{
    /// <summary>Gets or sets the key of the profile.</summary>
    public string ID { get; set; } = "";

    /// <summary>Gets or sets the name of the profile, which also names its file.</summary>
    public string Name { get; set; } = "";

    /// <summary>Gets or sets the point tags to export.</summary>
    public List<string> PointTags { get; set; } = [];

    /// <summary>Gets or sets the format of the exported timestamps.</summary>
    public TimestampType TimestampType { get; set; }
}
