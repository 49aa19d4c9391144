// Stand-in for the outside library's adapter attributes (Gemstone.Timeseries.Adapters
// ConnectionStringParameterAttribute, UIResourceAttribute, AdapterCommandAttribute,
// AdapterProtocolAttribute, UIAdapterProtocolAttribute).

namespace Gemstone.Timeseries.Adapters;

/// <summary>
/// Marks a property that the adapter base sets from the connection string key of its name (or from its
/// [DefaultValue] when the key is absent), unless <see cref="IgnoreWhenParsing"/>.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class ConnectionStringParameterAttribute : Attribute
{
    /// <summary>Gets or sets whether the adapter parses the setting itself.</summary>
    public bool IgnoreWhenParsing { get; set; }
}

/// <summary>
/// Names a web resource (script) that renders a type in the user interface.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class UIResourceAttribute : Attribute
{
    public UIResourceAttribute(string resourceRoot, string resourceSuffix)
    {
    }
}

/// <summary>
/// Marks an adapter method that a user may invoke as a command.
/// </summary>
[AttributeUsage(AttributeTargets.Method)]
public sealed class AdapterCommandAttribute : Attribute
{
    public AdapterCommandAttribute(string description)
    {
    }
}

/// <summary>
/// Names the protocol an adapter implements.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class AdapterProtocolAttribute : Attribute
{
    public AdapterProtocolAttribute(string name, string description)
    {
    }
}

/// <summary>
/// Names a web resource that configures an adapter's protocol in the user interface.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class UIAdapterProtocolAttribute : Attribute
{
    public UIAdapterProtocolAttribute(string name, string assemblyName, string resourceName)
    {
    }
}
