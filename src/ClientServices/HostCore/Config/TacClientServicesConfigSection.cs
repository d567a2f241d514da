using System.Configuration;

namespace BelvoVik.Tac.ClientServices.HostCore.Config
{
    /// <summary>
    /// The "tacClientServices" section of the host's .config.
    /// </summary>
    public class TacClientServicesConfigSection : ConfigurationSection
    {
        private const string SectionName = "tacClientServices";

        [ConfigurationProperty("bindings")]
        [ConfigurationCollection(typeof(BindingConfigElement))]
        public BindingConfigElementCollection Bindings
        {
            get { return (BindingConfigElementCollection)this["bindings"]; }
        }

        /// <summary>
        /// Loads the section from the host's .config; null when it is missing.
        /// </summary>
        /// <param name="refresh">Re-read the section from the file rather than the cached copy.</param>
        public static TacClientServicesConfigSection LoadConfig(bool refresh)
        {
            if (refresh)
            {
                ConfigurationManager.RefreshSection(SectionName);
            }

            return ConfigurationManager.GetSection(SectionName) as TacClientServicesConfigSection;
        }
    }
}
