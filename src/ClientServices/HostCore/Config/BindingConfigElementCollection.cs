/*
 * Holds the binding elements of the section and keys each one by its full URL prefix.
 */
using System.Configuration;

namespace BelvoVik.Tac.ClientServices.HostCore.Config
{
    /// <summary>
    /// The bindings of the "tacClientServices" section.
    /// </summary>
    public class BindingConfigElementCollection : ConfigurationElementCollection
    {
        protected override ConfigurationElement CreateNewElement()
        {
            return new BindingConfigElement();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            return element.ToString();
        }
    }
}
