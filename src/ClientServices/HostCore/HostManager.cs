using System;
using System.Security.Cryptography.X509Certificates;
using BelvoVik.Tac.ClientServices.HostCore.Utils;
using BelvoVik.Tac.ClientServices.Shared;

namespace BelvoVik.Tac.ClientServices.HostCore
{
    /// <summary>
    /// The host's services, handed to every core.
    /// </summary>
    internal class HostManager : MarshalByRefObject, IHostManager
    {
        private X509Certificate2 _clientCertificate;

        /// <summary>
        /// Gets or sets the path of the client certificate (PKCS#12) that CoreManager created.
        /// </summary>
        public string ClientCertFilePath { get; set; }

        /// <summary>
        /// Opens the client certificate with the password that CoreManager created it with.
        /// </summary>
        public void Initialize()
        {
            string systemId = SystemIdGenerator.GetSystemId();

            _clientCertificate = new X509Certificate2(ClientCertFilePath, "TAC" + systemId.Substring(0, 7));
        }

        /// <summary>
        /// The cores hold this instance as long as they run: its lease never ends.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }
    }
}
