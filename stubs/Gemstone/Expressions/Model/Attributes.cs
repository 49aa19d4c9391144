// Stand-in for the outside library's value-expression attributes of models (Gemstone.Expressions.Model).

namespace Gemstone.Expressions.Model;

/// <summary>An expression giving a property's value in a new record.</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class DefaultValueExpressionAttribute(string expression) : Attribute
{
    public string Expression { get; } = expression;

    /// <summary>Gets or sets the order in which the expression is evaluated among a record's expressions.</summary>
    public int EvaluationOrder { get; set; }
}

/// <summary>An expression giving a property's value when its record is updated.</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class UpdateValueExpressionAttribute : Attribute
{
    public UpdateValueExpressionAttribute(string expression)
    {
    }
}
