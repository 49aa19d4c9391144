/*
 * Holds one action adapter's settings as a plain record with an ID key, its name, assembly and
 * type names, connection string, load order and enabled flag.
 */
using Gemstone.Data.Model;

namespace openHistorian.Model;

/// <summary>
/// An action adapter that the service runs.
/// </summary>
public class CustomActionAdapter
{
    [PrimaryKey(true)]
    public int ID { get; set; }

    public string AdapterName { get; set; } = "";

    public string AssemblyName { get; set; } = "";

    public string TypeName { get; set; } = "";

    public string ConnectionString { get; set; } = "";

    public int LoadOrder { get; set; }

    public bool Enabled { get; set; }
}
