// Stand-in for the outside library's signal-type data model (Gemstone.Timeseries.Model.SignalType): a row of the
// SignalType table.

using Gemstone.Data.Model;

namespace Gemstone.Timeseries.Model;

/// <summary>
/// A kind of signal: its acronym (as <see cref="Gemstone.Numeric.EE.SignalType"/> names it) and point-tag suffix.
/// </summary>
public class SignalType
{
    [PrimaryKey(true)]
    public int ID { get; set; }

    public string Name { get; set; } = "";

    public string Acronym { get; set; } = "";

    public string Suffix { get; set; } = "";
}
