/*
 * Links a label to its positions among DEs and labels.
 */
namespace OscillationSourceLocationAdapters.Model;

public class LabelMatch
{
    public string Label { get; set; }
    public int IndexDE { get; set; }
    public int IndexLabel { get; set; }
}
