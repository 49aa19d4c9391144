namespace openHistorian.WebUI.Controllers;

/// <summary>
/// Body of <c>POST api/OutputStreamDevice/AddExisitingDeviceToStream</c>: the devices to copy into an output stream
/// and which of their signals to take.
/// </summary>
public class AddDeviceToStreamRequest
{
    public List<int> ExistingDeviceIDs { get; set; } = [];

    public string OutputStreamAcronym { get; set; } = "";

    /// <summary>Gets or sets the phasor types to copy, e.g. <c>VI</c>.</summary>
    public string PhasorTypesToInclude { get; set; } = "";

    /// <summary>Gets or sets the phases to copy, e.g. <c>ABC+-0</c>.</summary>
    public string PhasorPhasesToInclude { get; set; } = "";

    public bool IncludeDigitals { get; set; }

    public bool IncludeAnalogs { get; set; }
}
