using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Linq;
using System.Reflection;
using Gemstone.Timeseries.Adapters;

namespace OscillationSourceLocationAdapters.Functions;

public static class AdapterBaseExtensions
{
    /// <summary>
    /// Initializes custom action adatper properties based on defined value in the <see cref="ActionAdapterBase.Settings"/> Dictionary.
    /// </summary>
    /// <typeparam name="T">Type of Action Adapter to initialize</typeparam>
    /// <param name="source">Collection of key/value pairs of Action Adapter to initialize</param>
    /// <exception cref="ArgumentNullException">Exception thrown when parameter is not found in the dictionary.</exception>
    /// <exception cref="SettingsPropertyWrongTypeException">Exception thrown when the system is unable to parse the parameter.</exception>
    public static void InitializeParameters<T>(this ActionAdapterBase source) where T : ActionAdapterBase
    {
        List<PropertyInfo> propertiesBase = typeof(T).GetProperties().ToList();
        IEnumerable<PropertyInfo> propInfo = source.GetType().GetProperties().Where(p => p.GetCustomAttributes<ConnectionStringParameterAttribute>().Any())
                                                .Where(p => propertiesBase.FindIndex(pB => string.Equals(pB.Name, p.Name)) < 0);
        Dictionary<string, string> connectionString = source.Settings;

        foreach (PropertyInfo property in propInfo)
        {
            try
            {
                // A missing key throws ArgumentNullException, which the catch below turns into the
                // DefaultValue, if one is declared.
                if (!connectionString.TryGetValue(property.Name, out string? setting)) throw new ArgumentNullException(string.Format("{0} is missing from Settings - Example: framesPerSecond=30; lagTime=3; leadTime=1", property.Name));

                object? value = null;
                if (property.PropertyType.IsEnum)
                {
                    // Enum names are matched case-sensitively, and a bad name throws
                    // ArgumentException, which is not caught here.
                    value = Enum.Parse(property.PropertyType, setting);
                }
                else if (string.Equals(property.PropertyType.Name, nameof(String), StringComparison.OrdinalIgnoreCase))
                {
                    value = setting;
                }
                else  //Generics, Numeric Structs
                {
                    // Types without a public static Parse(string) are rejected. Nullable and
                    // generic types generally fall into this case.
                    if (property.PropertyType.GetMethod("Parse", BindingFlags.Static | BindingFlags.Public, null, [typeof(string)], null) is not MethodInfo parseMethod) throw new SettingsPropertyWrongTypeException(string.Format("{0} is unable to be parsed by initialization function.", property.Name));

                    // Failures inside Parse come back wrapped in TargetInvocationException and
                    // pass straight out, even when a default exists.
                    value = parseMethod.Invoke(null, [setting]);
                }

                property.SetValue(source, value);
            }
            catch (ArgumentNullException)
            {
                DefaultValueAttribute? defaultValue = property.GetCustomAttribute<DefaultValueAttribute>();
                // Without a DefaultValue, the original missing-setting exception is rethrown.
                if (defaultValue == null ) throw;
                property.SetValue(source, Convert.ChangeType(defaultValue.Value, property.PropertyType));
            }
        }
    }
}
