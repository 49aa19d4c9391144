using Gemstone.Data.Model;

namespace openHistorian.Model;

/// <summary>
/// A measurement that an output stream sends.
/// </summary>
public class OutputStreamMeasurement
{
    [PrimaryKey(true)]
    public int ID { get; set; }

    public int AdapterID { get; set; }

    public int? HistorianID { get; set; }

    public int PointID { get; set; }

    public string SignalReference { get; set; } = "";
}
