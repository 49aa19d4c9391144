// Stand-in for the outside library's settings (Gemstone.Configuration.Settings): an INI file beside the
// program plus key=value command-line overrides, read through Microsoft.Extensions.Configuration.

using System.Dynamic;
using Microsoft.Extensions.Configuration;

namespace Gemstone.Configuration;

/// <summary>
/// The settings of the program, by section.
/// </summary>
public class Settings
{
    /// <summary>Name of the settings file read from the program's folder.</summary>
    public const string FileName = "settings.ini";

    private readonly IConfiguration m_configuration;

    private Settings(IConfiguration configuration) => m_configuration = configuration;

    /// <summary>Gets the settings of the program; <see cref="Initialize"/> replaces them.</summary>
    public static Settings Default { get; private set; } = Load([]);

    /// <summary>Gets the settings of the program; the same as <see cref="Default"/>.</summary>
    public static Settings Instance => Default;

    /// <summary>Gets a section, whose values are read as members or by key.</summary>
    public dynamic this[string section] => new SettingsSection(m_configuration.GetSection(section));

    /// <summary>
    /// Reads the settings file beside the program, then the command-line overrides (<c>Section:Key=value</c>).
    /// </summary>
    public static void Initialize(string[] args) => Default = Load(args);

    private static Settings Load(string[] args) => new(new ConfigurationBuilder()
        .AddIniFile(Path.Combine(AppContext.BaseDirectory, FileName), optional: true)
        .AddCommandLine(args)
        .Build());

    private sealed class SettingsSection(IConfigurationSection section) : DynamicObject
    {
        public override bool TryGetMember(GetMemberBinder binder, out object? result) => TryGet(binder.Name, out result);

        public override bool TryGetIndex(GetIndexBinder binder, object[] indexes, out object? result) => TryGet(indexes[0].ToString()!, out result);

        private bool TryGet(string key, out object? result)
        {
            string? value = section[key];
            result = value is null ? null : new SettingValue(value);
            return value is not null;
        }
    }

    // A setting's text, converted to the type it is assigned to.
    private sealed class SettingValue(string value) : DynamicObject
    {
        public override bool TryConvert(ConvertBinder binder, out object? result)
        {
            Type type = Nullable.GetUnderlyingType(binder.Type) ?? binder.Type;
            result = type == typeof(object) ? value : type.IsEnum ? Enum.Parse(type, value, true) : Convert.ChangeType(value, type, System.Globalization.CultureInfo.InvariantCulture);
            return true;
        }

        public override string ToString() => value;
    }
}
