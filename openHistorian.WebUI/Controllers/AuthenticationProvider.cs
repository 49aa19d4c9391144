using Gemstone.Data.Model;

namespace openHistorian.WebUI.Controllers;

/// <summary>
/// A source of user sign-in (kept as configuration only: this service has no sign-in).
/// </summary>
public class AuthenticationProvider
{
    [PrimaryKey(true)]
    public int ID { get; set; }

    public string Name { get; set; } = "";

    public string ConnectionString { get; set; } = "";

    public bool Enabled { get; set; }
}
