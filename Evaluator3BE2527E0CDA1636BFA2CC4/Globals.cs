/*
 * Copies state from a source object onto same-named public fields of this object, then runs a
 * caller-supplied delegate that reads those fields. ExecuteAction and ExecuteFunc both call
 * UpdateFields first. The three name arrays must be assigned before either runs, and each name
 * must match a public field here.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Gemstone.Data;
using Gemstone.Data.Model;
using Gemstone.Expressions.Evaluator;
using Gemstone.Timeseries.Model;
using Historian = openHistorian.Model.Historian;


namespace Evaluator3BE2527E0CDA1636BFA2CC4E89AEFD3CD5A54A5683636D33EFD4D5D68D291506
{
    public class Globals
    {
        public GlobalSettings Global;
        public PropertyInfo[] _instanceProperties;
        public Historian Instance;
        public FieldInfo[] _instanceFields;
        public TableOperations<Historian> TableOperations;
        public AdoDataConnection Connection;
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

        /// <summary>
        /// Properties and fields are read from instance by reflection, while variables are copied
        /// only when instance supplies a context dictionary.
        /// </summary>
        private void UpdateFields(object instance)
        {
            Type type = GetType();

            foreach (PropertyInfo property in _instanceProperties)
                type.GetField(property.Name).SetValue(this, property.GetValue(instance));

            foreach (FieldInfo field in _instanceFields)
                type.GetField(field.Name).SetValue(this, field.GetValue(instance));

            // Other instances return here, so the variable-backed fields keep their previous
            // values.
            if (!(instance is ISupportContextVariables context))
                return;
            
            Dictionary<string, object> variables = context.Variables;
            
            foreach (string name in _instanceVariables)
            {
                // A name missing from the dictionary is skipped, leaving that field unchanged.
                if (variables.TryGetValue(name, out object value))
                    type.GetField(name).SetValue(this, value);
            }
        }
    }
}
