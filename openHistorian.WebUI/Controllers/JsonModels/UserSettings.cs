using Gemstone.Data.Model;

namespace openHistorian.WebUI.Controllers.JsonModels;

/// <summary>
/// User settings model.
/// </summary>
public class UserSettings
{
    #region [ Fields ]
    /// <summary>
    /// ID of the user setting.
    /// </summary>
    [PrimaryKey(true)]
    public int ID { get; set; }

    /// <summary>
    /// <see cref="Guid"/> for the user the settings belongs to.
    /// </summary>
    public string UserID { get; set; } = null!;

    /// <summary>
    /// ID for the authentication provider that maintains the settings - i.e. Menu Selections, homepage etc.
    /// </summary>
    public string AuthProviderID { get; set; } = null!;

    /// <summary>
    /// Raw client settings.
    /// </summary>
    public string Settings { get; set; } = null!;

    #endregion
}
