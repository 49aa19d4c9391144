// Stand-in for the outside library's signal reference (Gemstone.Numeric.EE.SignalReference).

namespace Gemstone.Numeric.EE;

/// <summary>
/// A signal reference of the form <c>ACRONYM-XXn</c> (two-letter signal suffix, optional 1-based index).
/// </summary>
public class SignalReference
{
    public SignalReference(string signalReference)
    {
        int dash = (signalReference ?? "").LastIndexOf('-');
        Acronym = dash < 0 ? signalReference ?? "" : signalReference![..dash];
        string suffix = dash < 0 ? "" : signalReference![(dash + 1)..];
        Index = suffix.Length > 2 && int.TryParse(suffix[2..], out int index) ? index : 0;
    }

    /// <summary>Gets or sets the acronym of the signal's device.</summary>
    public string Acronym { get; set; }

    /// <summary>Gets or sets the index of the signal (0 when it has none).</summary>
    public int Index { get; set; }
}
