// Stand-in for the TAC Client Services core, which is a separate product: it answers every request
// with a plain text naming this core, the request and the other cores it knows of.
using System;
using System.Collections.Generic;
using System.ServiceProcess;
using System.Text;
using BelvoVik.Tac.ClientServices.Shared;

namespace BelvoVik.Tac.ClientServices.Core
{
    public class ClientServicesCore : MarshalByRefObject, IClientServicesCore
    {
        private readonly SortedSet<string> _otherCoreIds = new SortedSet<string>();

        public Version Version
        {
            get { return GetType().Assembly.GetName().Version; }
        }

        private string Id
        {
            get { return IdOf(this); }
        }

        public void Initialize(IHostManager hostManager)
        {
            Log("initialized");
        }

        public void Start()
        {
            Log("started");
        }

        public void Stop()
        {
            Log("stopped");
        }

        public IHttpResponse ProcessHttpRequest(IHttpRequest request)
        {
            string text;
            lock (_otherCoreIds)
            {
                text = "core: " + Id + "\n"
                    + "request: " + request.Method + " " + request.RawUrl + "\n"
                    + "body: " + (request.Body == null ? 0 : request.Body.Length) + " bytes\n"
                    + "known cores: " + string.Join(" ", _otherCoreIds) + "\n";
            }

            return new TextResponse(Encoding.UTF8.GetBytes(text));
        }

        public void OnNewCoreAvailable(IClientServicesCore core)
        {
            lock (_otherCoreIds)
            {
                _otherCoreIds.Add(IdOf(core));
            }
        }

        public void OnCoreRemoved(IClientServicesCore core)
        {
            lock (_otherCoreIds)
            {
                _otherCoreIds.Remove(IdOf(core));
            }
        }

        public void SystemSessionChange(SessionChangeDescription changeDescription)
        {
            Log("session change: " + changeDescription.Reason + " (session " + changeDescription.SessionId + ")");
        }

        public bool SystemPowerEvent(PowerBroadcastStatus powerStatus)
        {
            Log("power event: " + powerStatus);
            return true;
        }

        public override object InitializeLifetimeService()
        {
            // The host holds the core as long as it runs
            return null;
        }

        private static string IdOf(IClientServicesCore core)
        {
            return "v" + core.Version.ToString().Replace(".", "-");
        }

        private void Log(string message)
        {
            Console.WriteLine("Core " + Id + ": " + message + ".");
        }

        private class TextResponse : MarshalByRefObject, IHttpResponse
        {
            public TextResponse(byte[] body)
            {
                Body = body;
                Headers = new List<IHttpHeader> { new TextHeader("Content-Type", "text/plain; charset=utf-8") };
            }

            public bool Abort { get { return false; } }

            public int StatusCode { get { return 200; } }

            public string StatusMessage { get { return "OK"; } }

            public Version Version { get { return new Version(1, 1); } }

            public bool IsChunkedResponse { get { return false; } }

            public long ContentLength { get { return Body.Length; } }

            public bool KeepAlive { get { return false; } }

            public IEnumerable<IHttpHeader> Headers { get; private set; }

            public byte[] Body { get; private set; }

            public bool HasMoreBodyData { get { return false; } }
        }

        private class TextHeader : MarshalByRefObject, IHttpHeader
        {
            public TextHeader(string name, string value)
            {
                Name = name;
                Value = value;
            }

            public string Name { get; private set; }

            public string Value { get; private set; }
        }
    }
}
