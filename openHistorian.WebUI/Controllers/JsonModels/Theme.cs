using System;
using Gemstone.Data.Model;
using Gemstone.Expressions.Model;

namespace openHistorian.WebUI.Controllers.JsonModels;

/// <summary>
/// Theme Model.
/// </summary>
public class Theme
{


    #region [ Properties ]

    /// <summary>
    /// ID of the theme.
    /// </summary>
    [PrimaryKey(true)]
    public int ID { get; set; } = -1;

    /// <summary>
    /// The name of the css file including the file type.
    /// </summary>
    public string FileName { get; set; } = null!;

    /// <summary>
    /// The display text of the theme in the theme selection dropdown.
    /// </summary>
    public string Name { get; set; } = null!;

    /// <summary>
    /// Numeric value used to sort the list of themes in the dropdown.
    /// </summary>
    [DefaultValueExpression("0")]
    public int LoadOrder { get; set; }

    /// <summary>
    /// Timestamp for when this record was created.
    /// </summary>
    [DefaultValueExpression("DateTime.UtcNow")]
    public DateTime CreatedOn { get; set; }

    /// <summary>
    /// UserID for the user that created this record.
    /// </summary>
    [DefaultValueExpression("UserInfo.CurrentUserID")]
    public string CreatedBy { get; set; } = null!;

    /// <summary>
    /// Timestamp for when this record was last updated.
    /// </summary>
    [DefaultValueExpression("this.CreatedOn", EvaluationOrder = 1)]
    [UpdateValueExpression("DateTime.UtcNow")]
    public DateTime UpdatedOn { get; set; }

    /// <summary>
    /// UserID for the user that last updated this record.
    /// </summary>
    [DefaultValueExpression("this.CreatedBy", EvaluationOrder = 1)]
    [UpdateValueExpression("UserInfo.CurrentUserID")]
    public string UpdatedBy { get; set; } = null!;

    #endregion
}
