// Stand-in for the outside library's connection-string parser (Gemstone.Configuration.ConnectionStringParser):
// assigns the key=value pairs of a connection string to the properties marked with an attribute.

using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using Gemstone.StringExtensions;

namespace Gemstone.Configuration;

/// <summary>
/// Sets the public properties marked with <typeparamref name="TParameterAttribute"/> from a connection string.
/// </summary>
public class ConnectionStringParser<TParameterAttribute> where TParameterAttribute : Attribute
{
    /// <summary>
    /// Sets each marked property of <paramref name="settingsObject"/> from the key of its name (case-insensitive),
    /// or from its <see cref="DefaultValueAttribute"/> when the key is missing. A property whose attribute says
    /// <c>IgnoreWhenParsing</c>, or whose type is not convertible from text, is left alone.
    /// </summary>
    /// <exception cref="ArgumentException">A key without a default value is missing.</exception>
    public void ParseConnectionString(string connectionString, object settingsObject)
    {
        ArgumentNullException.ThrowIfNull(settingsObject);
        Dictionary<string, string> settings = connectionString.ParseKeyValuePairs();

        foreach (PropertyInfo property in settingsObject.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            if (property.GetCustomAttribute<TParameterAttribute>() is not { } attribute || property.SetMethod is not { IsPublic: true })
                continue;

            if (attribute.GetType().GetProperty("IgnoreWhenParsing")?.GetValue(attribute) is true)
                continue;

            TypeConverter converter = TypeDescriptor.GetConverter(property.PropertyType);

            if (!converter.CanConvertFrom(typeof(string)))
                continue;

            if (settings.TryGetValue(property.Name, out string? value))
                property.SetValue(settingsObject, converter.ConvertFromInvariantString(value));
            else if (property.GetCustomAttribute<DefaultValueAttribute>() is { } defaultValue)
                property.SetValue(settingsObject, defaultValue.Value is null || property.PropertyType.IsInstanceOfType(defaultValue.Value) ? defaultValue.Value : converter.ConvertFromInvariantString(Convert.ToString(defaultValue.Value, CultureInfo.InvariantCulture)!));
            else
                throw new ArgumentException($"Required connection string parameter \"{property.Name}\" of {settingsObject.GetType().Name} is missing.", nameof(connectionString));
        }
    }
}
