/*
 * Copies values from a given instance into this object's same-named public fields, then runs a
 * delegate that reads them. ExecuteAction and ExecuteFunc both refresh the fields first. Values
 * come from the listed properties and fields, and from context variables when the instance
 * provides them.
 */
namespace Evaluator078834E72A0B3693E94768EF8BE85E5123294A582A1F3D0A7A47BEB85FB95326
{
    public class Globals
    {
        public Gemstone.Timeseries.Model.GlobalSettings Global;
        /// <summary>
        /// Must be set before any Execute call, since UpdateFields iterates it.
        /// </summary>
        public System.Reflection.PropertyInfo[] _instanceProperties;
        public openHistorian.Model.MeasurementDetail Instance;
        public System.Reflection.FieldInfo[] _instanceFields;
        public Gemstone.Data.Model.TableOperations<openHistorian.Model.MeasurementDetail> TableOperations;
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
            // Each name must match a public field here, or GetField returns null and SetValue
            // throws.
            System.Type type = GetType();

            foreach (System.Reflection.PropertyInfo property in _instanceProperties)
                type.GetField(property.Name).SetValue(this, property.GetValue(instance));

            foreach (System.Reflection.FieldInfo field in _instanceFields)
                type.GetField(field.Name).SetValue(this, field.GetValue(instance));

            // Other instances skip variable copying, leaving those fields at earlier values.
            if (!(instance is Gemstone.Expressions.Evaluator.ISupportContextVariables context))
                return;

            System.Collections.Generic.Dictionary<string, object> variables = context.Variables;

            foreach (string name in _instanceVariables)
            {
                // Names absent from the dictionary keep their previous field value.
                if (variables.TryGetValue(name, out object value))
                    type.GetField(name).SetValue(this, value);
            }
        }
    }
}
