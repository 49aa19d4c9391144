using Gemstone.Numeric;
using System.Globalization;
using System.IO;
using System.Linq;

namespace OscillationSourceLocationAdapters.Model;

/// <summary>
/// One template row from the classification file. Enabled is true only when the first field is
/// exactly "1".
/// </summary>
public class DELabel
{
    
    public bool Enabled { get; set; }
    public string Area { get; set; }
    public string SourceSubstation { get; set; }
    public string SourceGenerator { get; set; }
    public string[] Label { get; set; }

    public DELabel(string[] row)
    {
        Enabled = row[0] == "1";
        Area = row[1];
        SourceSubstation = row[2];
        SourceGenerator = row[3];
        // Every field after the first four becomes a label entry.
        Label = row.Skip(4).ToArray();
    }

    public static (System.Collections.Generic.List<DELabel>, Matrix<double>) LoadFromClassificationFile(string filePath)
    {
        System.Collections.Generic.List <double[]> DEMatrix = new();
        System.Collections.Generic.List<DELabel> labels = new();
        using (StreamReader sr = new(filePath))
        {
            int numDEs = 0;
            if (!sr.EndOfStream) // headers
            {
                // The header holds 5 labelling columns followed by two equal halves. For example,
                // 25 columns give (25-5)/2 = 10. An empty header line yields 0.
                numDEs = (sr.ReadLine()?.Split(",").Length - 5) / 2 ?? 0; // columns minus 5 that are part of the labeling       
            }

            while(!sr.EndOfStream)
            {
                string? row = sr.ReadLine();
                if (string.IsNullOrWhiteSpace(row)) // end of file or empty line
                    continue;

                string[] fields = row.Split(",");
                // Columns 5+numDEs onward are parsed as DE values, with a point as decimal
                // separator. A non-numeric cell throws FormatException, and rows of different
                // length give a ragged matrix input.
                DEMatrix.Add(fields.Skip(5+numDEs).Select(value => double.Parse(value, CultureInfo.InvariantCulture)).ToArray());
                // The leading column is skipped. The next 4+numDEs fields become Enabled, Area,
                // SourceSubstation, SourceGenerator and the labels.
                labels.Add(new DELabel(fields.Skip(1).Take(4+numDEs).ToArray()));
            }
        }

        return (labels, new Matrix<double>(DEMatrix.ToArray()));
    }
}
