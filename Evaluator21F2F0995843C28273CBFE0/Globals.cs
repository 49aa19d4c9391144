/*
 * Copies values from a given object into this class's public fields of the same names, then runs a
 * caller's delegate, which reads those fields. Which properties, fields and variables get copied
 * is set by the three name arrays, filled before any call.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Gemstone.Expressions.Evaluator;
namespace Evaluator21F2F0995843C28273CBFE02B2E15E790A5FC826CFF6EAE1CD2907D7CE6ADA60
{
    public class Globals
    {
        public System.Reflection.PropertyInfo[] _instanceProperties;
        public openHistorian.Model.Historian Instance;
        public System.Reflection.FieldInfo[] _instanceFields;
        public Gemstone.Data.Model.TableOperations<openHistorian.Model.Historian> TableOperations;
        public Gemstone.Data.AdoDataConnection Connection;
        public string[] _instanceVariables;

        public void ExecuteAction(object instance, System.Action action)
        {
            UpdateFields(instance);
            action();
        }

        public object? ExecuteFunc(object instance, System.Func<object?> func)
        {
            UpdateFields(instance);
            return func();
        }

        private void UpdateFields(object instance)
        {
            Type type = GetType();

            // Each property or field name must match a public field here; otherwise GetField
            // returns null and the SetValue call throws.
            foreach (PropertyInfo property in _instanceProperties)
                type.GetField(property.Name).SetValue(this, property.GetValue(instance));

            foreach (FieldInfo field in _instanceFields)
                type.GetField(field.Name).SetValue(this, field.GetValue(instance));

            // Objects without context variables skip only this last step, keeping the values
            // already copied.
            if (instance is not ISupportContextVariables context)
                return;

            Dictionary<string, object?> variables = context.Variables;

            foreach (string name in _instanceVariables)
            {
                // A name missing from the dictionary leaves its field holding the value from an
                // earlier call.
                if (variables.TryGetValue(name, out object? value))
                    type.GetField(name).SetValue(this, value);
            }
        }
    }
}
