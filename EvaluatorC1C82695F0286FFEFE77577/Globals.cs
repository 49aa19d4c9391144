/*
 * Copies another object's current state into same-named public fields here, so a delegate that
 * reads those fields sees fresh values. ExecuteAction and ExecuteFunc first copy the listed
 * properties and fields of the given instance. When the instance supports context variables, the
 * listed variables are copied too. Then the delegate runs. The three name arrays must be set
 * before either call.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace EvaluatorC1C82695F0286FFEFE775770C27B51C90D97CA35AF458B0658B8AC4E719D6CEB
{
    public class Globals
    {
        public System.Reflection.PropertyInfo[] _instanceProperties;
        public openHistorian.Model.CustomActionAdapter Instance;
        public System.Reflection.FieldInfo[] _instanceFields;
        public Gemstone.Data.Model.TableOperations<openHistorian.Model.CustomActionAdapter> TableOperations;
        public Gemstone.Data.AdoDataConnection Connection;
        public string[] _instanceVariables;
        public void ExecuteAction(object instance, System.Action action)
        {
            UpdateFields(instance);

            action();
        }

        public object ExecuteFunc(object instance, System.Func<object> func)
        {
            UpdateFields(instance);

            return func();
        }

        private void UpdateFields(object instance)
        {
            Type type = GetType();

            foreach (PropertyInfo property in _instanceProperties)
            {
                // Each name needs a matching public field on this class, or GetField returns null
                // and SetValue throws.
                type.GetField(property.Name).SetValue(this, property.GetValue(instance));
            }

            foreach (FieldInfo field in _instanceFields)
            {
                type.GetField(field.Name).SetValue(this, field.GetValue(instance));
            }

            // An instance without context variables stops here, after its properties and fields
            // are copied.
            if (!(instance is Gemstone.Expressions.Evaluator.ISupportContextVariables context))
                return;

            Dictionary<string, object> variables = context.Variables;

            foreach (string name in _instanceVariables)
            {
                // A listed name missing from the dictionary leaves its field holding the value
                // from the previous call.
                if (variables.TryGetValue(name, out object value))
                    type.GetField(name).SetValue(this, value);
            }
        }
    }
}
