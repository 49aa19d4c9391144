// Stand-in for the outside library's expression-evaluator contract (Gemstone.Expressions.Evaluator).

namespace Gemstone.Expressions.Evaluator;

/// <summary>
/// A record that carries context variables for the expressions evaluated against it.
/// </summary>
public interface ISupportContextVariables
{
    /// <summary>Gets the variables, by name.</summary>
    Dictionary<string, object> Variables { get; }
}
