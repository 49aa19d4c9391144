using System.Reflection;
using Gemstone.Expressions.Evaluator;
using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis.Scripting;

namespace EvaluatorExample;

/// <summary>
/// What an expression is evaluated for: the record, and the context variables it carries.
/// Its members are copied into the same-named fields of the globals before each run.
/// </summary>
public class RecordContext(object instance) : ISupportContextVariables
{
    public object Instance { get; } = instance;

    public Dictionary<string, object> Variables { get; } = [];
}

/// <summary>
/// An expression compiled against one generated globals class, run for one record after another.
/// </summary>
public class Evaluation
{
    private readonly ScriptRunner<object> m_runner;

    /// <param name="globalsType">The generated globals class.</param>
    /// <param name="expression">The expression text; the globals' fields are its names.</param>
    /// <param name="variableNames">The context variables that the expression reads.</param>
    public Evaluation(Type globalsType, string expression, params string[] variableNames)
    {
        Globals = Activator.CreateInstance(globalsType)!;
        globalsType.GetField("_instanceProperties")!.SetValue(Globals, new[] { typeof(RecordContext).GetProperty(nameof(RecordContext.Instance))! });
        globalsType.GetField("_instanceFields")!.SetValue(Globals, Array.Empty<FieldInfo>());
        globalsType.GetField("_instanceVariables")!.SetValue(Globals, variableNames);

        ScriptOptions options = ScriptOptions.Default.AddReferences(globalsType.Assembly).AddReferences(globalsType.GetFields().Select(field => field.FieldType.Assembly).Distinct());
        m_runner = CSharpScript.Create<object>(expression, options, globalsType).CreateDelegate();
    }

    /// <summary>Gets the globals object that the expression runs against.</summary>
    public dynamic Globals { get; }

    /// <summary>Runs the expression for <paramref name="context"/> through the globals' ExecuteFunc.</summary>
    public object? Func(RecordContext context) => Globals.ExecuteFunc(context, (Func<object>)Run);

    /// <summary>Runs the expression for <paramref name="context"/> through the globals' ExecuteAction; returns what it computed.</summary>
    public object? Action(RecordContext context)
    {
        object? result = null;
        Globals.ExecuteAction(context, (Action)(() => result = Run()));
        return result;
    }

    private object Run() => m_runner((object)Globals).GetAwaiter().GetResult();
}
