/*
 * Refreshes an expression evaluator's visible values from a source object, then runs a delegate
 * against them. ExecuteAction and ExecuteFunc each first copy the source's listed properties and
 * fields, plus any named context variables, into same-named public fields of this class, so the
 * delegate reads current values. The three name arrays must be set before either call.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Gemstone.Data;
using Gemstone.Data.Model;
using Gemstone.Expressions.Evaluator;
using Gemstone.Timeseries.Model;

namespace EvaluatorF01440C62892DD0077F37B97C9031630F36FD1227ADE661A2DBB1D424C8EB9D1
{
    public class Globals
    {
        public GlobalSettings Global;
        public System.Reflection.PropertyInfo[] _instanceProperties;
        public openHistorian.WebUI.Controllers.AuthenticationProvider Instance;
        public System.Reflection.FieldInfo[] _instanceFields;
        public TableOperations<openHistorian.WebUI.Controllers.AuthenticationProvider> TableOperations;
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
        
        private void UpdateFields(object instance)
        {
            Type type = GetType();
            foreach (PropertyInfo property in _instanceProperties)
                type.GetField(property.Name).SetValue(this, property.GetValue(instance));
            foreach (FieldInfo field in _instanceFields)
                type.GetField(field.Name).SetValue(this, field.GetValue(instance));
            // Sources without context variables stop here, after their properties and fields are
            // copied.
            if (!(instance is ISupportContextVariables context))
                return;
            Dictionary<string, object> variables = context.Variables;
            foreach (string name in _instanceVariables)
            {
                // A name missing from the dictionary keeps the field's previous value rather than
                // clearing it.
                if (variables.TryGetValue(name, out object value))
                    type.GetField(name).SetValue(this, value);
            }
        }
    }
}
