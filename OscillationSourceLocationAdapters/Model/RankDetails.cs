/*
 * Holds the best pattern-recognition match for one method and formats it as a one- or two-line
 * summary.
 */
using System.Text;

namespace OscillationSourceLocationAdapters.Model;

public class RankDetails
{
    public double Probability { get; set; }
    public string Area {  get; set; }
    public string Station { get; set; }
    public string Unit { get; set; }
    public string Message { get; set; }
    public int NumberOfSubstations { get; set; }
    public double MaxRank { get; set; }
    public double Correlation { get; set; }
}

public static class RankDetailsExtension
{
    public static string WriteToFile(this RankDetails details)
    {
        StringBuilder output = new();
        // With at least one substation, the summary names the area with Probability as a whole
        // percentage (0.873 prints about 87%) and adds Station, Unit and Message only when they
        // are non-blank. A second line then gives Correlation to three decimals. Otherwise only
        // Message is printed.
        if(details.NumberOfSubstations > 0)
        {
            output.AppendFormat("Source: Area={0} (confidence={1:P0})", details.Area, details.Probability);
            if(!string.IsNullOrWhiteSpace(details.Station))
                output.AppendFormat(" Station={0} ", details.Station);
            if (!string.IsNullOrWhiteSpace(details.Unit))
                output.AppendFormat(" Unit={0} ", details.Unit);
            if (!string.IsNullOrWhiteSpace(details.Message))
                output.AppendFormat(" {0} ", details.Message);

            output.AppendLine();
            output.AppendFormat("     Correlation between DE and DEtemplate with the highest rank is: {0:F3}", details.Correlation, details.MaxRank);
        }
        else
            output.Append(details.Message);

        return output.ToString();
    }
}
