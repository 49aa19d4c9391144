/*
 * Names one line by substation and line ID, with its coordinates.
 */
namespace OscillationSourceLocationAdapters.Model;

public class EMSName
{
    public string Substation { get; set; }
    public string Line { get; set; }
    public double Lattitude { get; set; }
    public double Longitude { get; set; }
}
