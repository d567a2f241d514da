using System.Collections.ObjectModel;

namespace BelvoVik.Tac.ClientServices.HostCore.Config
{
    /// <summary>
    /// The host's settings, as read from its configuration.
    /// </summary>
    internal class CsConfiguration
    {
        /// <summary>
        /// Gets or sets the HttpListener prefixes to bind on.
        /// </summary>
        public Collection<string> Bindings { get; set; }
    }
}
