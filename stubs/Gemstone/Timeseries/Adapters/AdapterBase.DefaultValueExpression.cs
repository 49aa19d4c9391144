// Stand-in for the outside library's evaluation of [DefaultValueExpression] on adapter settings
// (Gemstone.Timeseries.Adapters.AdapterBase with Gemstone.Expressions): a C# expression, evaluated with
// Roslyn scripting, gives the value of a setting that the connection string leaves out, e.g.
// Settings.Instance["System"]["DefaultFrameRate"].

using System.Reflection;
using Gemstone.Configuration;
using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis.Scripting;

namespace Gemstone.Timeseries.Adapters;

public abstract partial class AdapterBase
{
    private static readonly ScriptOptions s_expressionOptions = ScriptOptions.Default
        .AddReferences(typeof(Settings).Assembly, typeof(Microsoft.CSharp.RuntimeBinder.Binder).Assembly)
        .AddImports("System", "Gemstone", "Gemstone.Configuration");

    // The value of the expression, converted to the property's type as a setting of its text would be.
    private object? EvaluateDefault(PropertyInfo property, string expression)
    {
        object? value = CSharpScript.EvaluateAsync<object?>(expression, s_expressionOptions).GetAwaiter().GetResult();
        Type type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
        return value is null || type.IsInstanceOfType(value) ? value : ConvertSetting(property, value.ToString()!);
    }
}
