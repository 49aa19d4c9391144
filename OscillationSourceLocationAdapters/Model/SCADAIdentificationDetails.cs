/*
 * Holds SCADA-based source rankings for an oscillation, one SCADARankDetails per station and unit
 * with MW and MVAR indices, and prints them as a comma-separated report. Rows keep array order and
 * are numbered from 1, and whichever index family has the larger top value drives the cut-off.
 */
using Gemstone.Data.Model;
using System;
using System.Linq;
using System.Text;

namespace OscillationSourceLocationAdapters.Model;

[EventType("DEFSCADAIdentification")]
public class SCADAIdentificationDetails: IEventType
{
    public DateTime AnalysisStart {  get; set; }
    public DateTime AnalysisEnd { get; set; }
    public SCADARankDetails[]? Rank { get; set; }
    public double Frequency { get; set; }
    public DateTime AlarmTime { get; set; }
    //Geometry
    public double[][] LatLong { get; set; }
    public double NormBase { get; set; }

    public Guid ComputationID{ get; set; }
}
    public class SCADARankDetails : EMSName
{
    public double MWIndex { get; set; }
    public double MVARIndex { get; set; }
    public double[] MWValues { get; set; }
    public double[] MVARValues { get; set; }
}

public static class SCADAIdentificationDetailsExtensions
{
    /// <summary>
    /// maxRows defaults to 20, so without an argument at most 21 rows are written; pass 0 to remove
    /// the cap.
    /// </summary>
    public static string WriteToFile(this SCADAIdentificationDetails details, double MVALimit = 0, int minRows = 0, int maxRows=20)
    {
        StringBuilder output = new StringBuilder();

        output.AppendLine("~~~SCADA pattern recognition results~~~");

        if (details.Rank != null)
        {
            // The ranking family with the larger top index decides which index is scaled by
            // NormBase for the cut-off. An empty Rank array prints the header alone.
            bool byMW = details.Rank.Select(m => m.MWIndex).DefaultIfEmpty().Max() > details.Rank.Select(m => m.MVARIndex).DefaultIfEmpty().Max();
            output.AppendLine("No,Station,Unit,MW_index,MVAR_index");

            int line = 0;
            for (int i = 0; i < details.Rank.Length; i++)
            {
                // The dominant index is scaled by NormBase to compare with MVALimit; for example,
                // MWIndex 0.04 with NormBase 100 gives 4.
                double exportedMW = (byMW ? details.Rank[i].MWIndex : details.Rank[i].MVARIndex) *details.NormBase;
                output.AppendLine($"{i + 1},{details.Rank[i].Substation},{details.Rank[i].Line},{details.Rank[i].MWIndex.ToString("F3")},{details.Rank[i].MVARIndex.ToString("F3")}");
                line++;
                if (maxRows > 0 && line > maxRows)
                {
                    break;
                }
                // The limit cut applies only when MW dominates; when the MVAR indices are larger,
                // only maxRows can end the list early. Rows are not sorted here, so the cut stops
                // at the first small row in array order.
                if (byMW && exportedMW < MVALimit && line > minRows)
                {
                    break;
                }
            }
            output.AppendLine();
        }

        output.AppendLine();

        return output.ToString();
    }
}
