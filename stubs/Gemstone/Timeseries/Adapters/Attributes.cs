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
public sealed class UIResourceAttribute(string resourceRoot, string resourceSuffix) : Attribute
{
    public string ResourceRoot { get; } = resourceRoot;

    public string ResourceSuffix { get; } = resourceSuffix;
}

/// <summary>
/// Marks an adapter method that a user may invoke as a command.
/// </summary>
[AttributeUsage(AttributeTargets.Method)]
public sealed class AdapterCommandAttribute(string description) : Attribute
{
    public string Description { get; } = description;
}

/// <summary>
/// Names the protocol an adapter implements.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class AdapterProtocolAttribute(string name, string description) : Attribute
{
    public string Name { get; } = name;

    public string Description { get; } = description;
}

/// <summary>
/// Names a web resource that configures an adapter's protocol in the user interface.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class UIAdapterProtocolAttribute(string name, string assemblyName, string resourceName) : Attribute
{
    public string Name { get; } = name;

    public string AssemblyName { get; } = assemblyName;

    public string ResourceName { get; } = resourceName;
}
