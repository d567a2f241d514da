using System;
using System.ServiceProcess;

namespace BelvoVik.Tac.ClientServices.Shared
{
    /// <summary>
    /// A versioned core that the host loads into its own AppDomain and hands the HTTP requests to.
    /// </summary>
    public interface IClientServicesCore
    {
        Version Version { get; }

        void Initialize(IHostManager hostManager);

        void Start();

        void Stop();

        IHttpResponse ProcessHttpRequest(IHttpRequest request);

        void OnNewCoreAvailable(IClientServicesCore core);

        void OnCoreRemoved(IClientServicesCore core);

        void SystemSessionChange(SessionChangeDescription changeDescription);

        bool SystemPowerEvent(PowerBroadcastStatus powerStatus);
    }
}
