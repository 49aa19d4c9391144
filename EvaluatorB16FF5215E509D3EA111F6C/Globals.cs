/*
 * Copies values from an instance object into this object's public fields, so a delegate can read
 * them as globals. ExecuteAction and ExecuteFunc first call UpdateFields and then run the
 * delegate, so the delegate sees the instance's current property, field and context-variable
 * values. The three name arrays must be set before either execute method is called.
 */
using Gemstone.Data;
using Gemstone.Data.Model;
using Gemstone.Expressions.Evaluator;
using Gemstone.Timeseries.Model;
using openHistorian.Model;
using System;
namespace EvaluatorB16FF5215E509D3EA111F6CBE5696AC857EC84A9924D77BAEB6996D59E936E35
{
    public class Globals
    {
        
        public GlobalSettings Global;
        
        public System.Reflection.PropertyInfo[] _instanceProperties;
        
        public VendorDeviceDetail Instance;
        
        public System.Reflection.FieldInfo[] _instanceFields;
        
        public TableOperations<VendorDeviceDetail> TableOperations;
        
        public AdoDataConnection Connection;
        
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
            foreach (System.Reflection.PropertyInfo property in _instanceProperties)
            {
                // Each property name needs a public field of the same name on this class, because
                // GetField returns null when no such field exists.
                type.GetField(property.Name).SetValue(this, property.GetValue(instance));
            }
            foreach (System.Reflection.FieldInfo field in _instanceFields)
            {
                type.GetField(field.Name).SetValue(this, field.GetValue(instance));
            }
            // Variables are copied only when the instance supplies context variables. A name
            // missing from the dictionary leaves that field with its earlier value.
            if (instance is ISupportContextVariables context)
            {
                System.Collections.Generic.Dictionary<string, object> variables = context.Variables;
                foreach (string name in _instanceVariables)
                {
                    if (variables.TryGetValue(name, out object value))
                    {
                        type.GetField(name).SetValue(this, value);
                    }
                }
            }
        }
    }
}
