/*
 * Data model of one historian's settings. Its string properties start as empty strings rather than
 * null, and ID carries the PrimaryKey attribute.
 */
using Gemstone.Data.Model;

namespace openHistorian.Model;

/// <summary>
/// A historian that archives measurements.
/// </summary>
public class Historian
{
    [PrimaryKey(true)]
    public int ID { get; set; }

    public string Acronym { get; set; } = "";

    public string Name { get; set; } = "";

    public string AssemblyName { get; set; } = "";

    public string TypeName { get; set; } = "";

    public string ConnectionString { get; set; } = "";

    public int LoadOrder { get; set; }

    public bool Enabled { get; set; }
}
