using System;
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading;

namespace BelvoVik.Tac.ClientServices.HostCore
{
    /// <summary>
    /// The Windows service that runs the CoreManager.
    /// </summary>
    internal class ClientServicesService : ServiceBase
    {
        private readonly CoreManager _coreManager = new CoreManager();

        public ClientServicesService()
        {
            ServiceName = "TacClientServices";
            CanHandleSessionChangeEvent = true;
            CanHandlePowerEvent = true;
        }

        protected override void OnStart(string[] args)
        {
            // The start may take long (the listener retries for 90 s): it runs on its own thread
            Thread startThread = new Thread(StartCoreManager);
            startThread.IsBackground = true;
            startThread.Start();
        }

        protected override void OnStop()
        {
            _coreManager.Stop();
        }

        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            _coreManager.SessionChange(changeDescription);
        }

        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
            return _coreManager.SystemPowerEvent(powerStatus);
        }

        private void StartCoreManager()
        {
            try
            {
                _coreManager.Start();
            }
            catch (Exception ex)
            {
                CoreManager.Log.TraceEvent(TraceEventType.Critical, 0, "Client Services failed to start:\n{0}", ex);
                Stop();

                // Under mono-service, Stop does not end the process as the Windows service manager does
                Trace.Flush();
                Environment.Exit(-1);
            }
        }
    }
}
