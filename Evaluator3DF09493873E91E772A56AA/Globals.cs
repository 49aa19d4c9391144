/*
 * Holds the values an evaluated expression reads. Before each delegate runs, UpdateFields copies
 * each property and field listed in _instanceProperties and _instanceFields from the given
 * instance into this object's public field of the same name. When the instance supports context
 * variables, it then copies each listed variable found in its Variables dictionary. ExecuteAction
 * and ExecuteFunc both do this refresh first, so the delegate sees the instance's current values.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

// ReSharper disable once CheckNamespace
namespace Evaluator3DF09493873E91E772A56AAA120F4344AEAB239019A2EC882422CBB3697C4506;

public class Globals
{
    public Gemstone.Timeseries.Model.GlobalSettings Global;
    public PropertyInfo[] _instanceProperties;
    public GrafanaAdapters.Model.Database.DeviceStatus Instance;
    public FieldInfo[] _instanceFields;
    public Gemstone.Data.Model.TableOperations<GrafanaAdapters.Model.Database.DeviceStatus> TableOperations;
    public Gemstone.Data.AdoDataConnection Connection;
    public string[] _instanceVariables;

    public void ExecuteAction(object instance, Action action)
    {
        UpdateFields(instance);
        action();
    }

    public object ExecuteFunc(object instance, Func<object> func)
    {
        UpdateFields(instance);
        return func();
    }

    private void UpdateFields(object instance)
    {
        Type type = GetType();

        // A name with no matching public field here makes GetField return null, so the ?. skips it
        // rather than throwing.
        foreach (PropertyInfo property in _instanceProperties)
            type.GetField(property.Name)?.SetValue(this, property.GetValue(instance));

        foreach (FieldInfo field in _instanceFields)
            type.GetField(field.Name)?.SetValue(this, field.GetValue(instance));

        if (instance is not Gemstone.Expressions.Evaluator.ISupportContextVariables context)
            return;

        Dictionary<string, object> variables = context.Variables;

        foreach (string name in _instanceVariables)
        {
            // A listed variable missing from the dictionary keeps whatever value its field held
            // from the previous call.
            if (variables.TryGetValue(name, out object value))
                type.GetField(name)?.SetValue(this, value);
        }
    }
}
