using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace Continua.Stepping.Common
{
    /// <summary>
    /// Writes a chain of actions as the XML text a stage stores: one element per action, named
    /// after its class, in chain order, with one child element per property. A list property
    /// holds one Item element per value.
    /// </summary>
    public static class ActionSerializer
    {
        public static string Serialize(Action head)
        {
            var actions = new XElement("Actions");
            for (var action = head; action != null; action = action.Next)
            {
                var element = new XElement(action.GetType().Name, new XAttribute("Type", action.GetType().FullName));
                foreach (var property in action.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.Name != nameof(Action.Next)).OrderBy(p => p.Name))
                {
                    element.Add(Write(property.Name, property.GetValue(action)));
                }
                actions.Add(element);
            }
            return actions.ToString();
        }

        private static XElement Write(string name, object value)
        {
            if (value is IEnumerable list && !(value is string))
            {
                return new XElement(name, list.Cast<object>().Select(item => new XElement("Item", Convert.ToString(item))));
            }
            return new XElement(name, value == null ? null : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
        }
    }
}
