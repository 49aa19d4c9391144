/*
 * Adds a peak-to-peak magnitude to an EMS line name and writes arrays of them as a table sorted
 * largest first, cut off like the other report tables.
 */
using System;
using System.Linq;
using System.Text;

namespace OscillationSourceLocationAdapters.Model;

public class MagnitudeInfo : EMSName
{
    public double Magnitude { get; set; }
}

public static class MagnitudeInfoExtension
{
    public static string WriteToFile(this MagnitudeInfo[] infos, string unit = "MW", double MVALimit = 0, int minRows = 0, int maxRows = 0)
    {
        StringBuilder output = new StringBuilder();
        output.AppendFormat("Substation_LineID,{0}",unit);
        output.AppendLine();
        int line = 0;
        foreach (var item in infos.OrderByDescending(item => item.Magnitude))
        {
            output.AppendLine(item.WriteToFile());
            line++;
            if (maxRows > 0 && line > maxRows)
            {
                break;
            }
            if (item.Magnitude < MVALimit && line > minRows)
            {
                break;
            }
        }
        return output.ToString();
    }
    public static string WriteToFile(this MagnitudeInfo info)
    {
        // One row as Substation__Line followed by the magnitude in E3 notation, for example 12.345
        // prints as 1.235E+001.
        return String.Format("{0}__{1},{2:E3}", info.Substation, info.Line,info.Magnitude);
    }
}
