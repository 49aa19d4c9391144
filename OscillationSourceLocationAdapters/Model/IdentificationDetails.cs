/*
 * Holds the pattern-recognition ranking of the oscillation source from the CDEF and CPSD methods
 * and writes it as a short text section, with one labelled summary per method.
 */
using Gemstone.Data.Model;
using System;
using System.Text;

namespace OscillationSourceLocationAdapters.Model;

[EventType("DEFIdentification")]
public class IdentificationDetails: IEventType
{
    public RankDetails Rank_CDEF { get; set; }
    public RankDetails Rank_CPSD { get; set; }
    public double Frequency { get; set; }
    public DateTime AlarmTime { get; set; }
    //Geometry
    public double[][] LatLong { get; set; }

    public Guid ComputationID { get; set; }
}


public static class IdentificationDetailsExtensions
{
    public static string WriteToFile(this IdentificationDetails details)
    {
        StringBuilder output = new StringBuilder();

        output.AppendLine("~~~DE pattern recognition results ~~~");

        // A null rank is skipped entirely, so with neither method present the output is just the
        // header and a blank line.
        if (details.Rank_CDEF != null)
        {
            output.Append("CDEF method: ");
            output.Append(details.Rank_CDEF.WriteToFile());
            output.AppendLine();
        }

        if (details.Rank_CPSD != null)
        {
            output.Append("CPSD method: ");
            output.Append(details.Rank_CPSD.WriteToFile());
            output.AppendLine();
        }

        output.AppendLine();

        return  output.ToString();
    }
}
