using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace BelvoVik.Tac.ClientServices.Tests
{
    public class CoreTests
    {
        [Fact]
        public void CoreDroppedWhileRunningIsLoadedAndRouted()
        {
            using (HostRun host = new HostRun())
            {
                host.Start();
                string url = "http://localhost:" + host.Port + "/";

                // A core folder that never gets ready.dat holds back none dropped after it
                Directory.CreateDirectory(Path.Combine(host.Dir, "Cores", "v1-5-0-0"));
                DropCore(host, Path.Combine(HostRun.Out, "cores", "v2-0-0-0"));
                host.WaitForLog("Core load done. ID: v2-0-0-0.");

                Assert.Contains("core: v2-0-0-0\nrequest: GET /v2-0-0-0/x\nbody: 0 bytes\nknown cores: v1-0-0-0\n", HostRun.Get(url + "v2-0-0-0/x"));
                Assert.Contains("core: v2-0-0-0\n", HostRun.Get(url + "x"));
                Assert.Contains("core: v1-0-0-0\nrequest: GET /v1-0-0-0/x\nbody: 0 bytes\nknown cores: v2-0-0-0\n", HostRun.Get(url + "v1-0-0-0/x"));
            }
        }

        [Theory]
        [InlineData("unsigned", "Unable to load certificate from core DLL file.")]
        [InlineData("foreign-signed", "Main EXE file's certificate doesn't match core DLL's certificate.")]
        public void CoreNotSignedByTheHostsPublisherIsRefused(string coreFolder, string reason)
        {
            using (HostRun host = new HostRun())
            {
                // The wintrust stand-in trusts both publishers: only the host's check tells them apart
                string trusted = Path.Combine(host.Dir, "trusted.pem");
                File.WriteAllText(trusted, File.ReadAllText(Path.Combine(HostRun.Out, "codesign", "cert.pem")) + File.ReadAllText(Path.Combine(HostRun.Out, "test-cores", "foreign", "cert.pem")));
                DropCore(host, Path.Combine(HostRun.Out, "test-cores", coreFolder));

                host.Start("WINTRUST_CAFILE", trusted);

                Assert.True(host.IsReady, host.Log);
                Assert.Contains(reason, host.Log);
                Assert.Contains("Unable to load extra core DLL.", host.Log);
                Assert.Contains("core: v1-0-0-0\n", HostRun.Get("http://localhost:" + host.Port + "/v2-0-0-0/x"));
            }
        }

        [Fact]
        public void ReadyCoreIsLoadedAtStartAndUnloadedWhenIdle()
        {
            using (HostRun host = new HostRun())
            {
                DropCore(host, Path.Combine(HostRun.Out, "cores", "v2-0-0-0"));
                Environment.SetEnvironmentVariable("WINTRUST_CAFILE", Path.Combine(HostRun.Out, "codesign", "cert.pem"));
                AppDomain domain = AppDomain.CreateDomain("Host", null, new AppDomainSetup
                {
                    ApplicationBase = host.Dir,
                    ConfigurationFile = Path.Combine(host.Dir, HostRun.ExeName + ".config")
                });
                try
                {
                    CoreManagerDriver coreManager = (CoreManagerDriver)domain.CreateInstanceFromAndUnwrap(typeof(CoreManagerDriver).Assembly.Location, typeof(CoreManagerDriver).FullName);
                    string url = "http://localhost:" + host.Port + "/";

                    coreManager.Start();
                    Assert.Equal(new[] { "v1-0-0-0", "v2-0-0-0" }, coreManager.LoadedCores());

                    // v2-0-0-0, the newest, is the default and stays however idle
                    coreManager.MakeIdle("v1-0-0-0");
                    coreManager.MakeIdle("v2-0-0-0");
                    coreManager.UnloadNotUsedCores();
                    Assert.Equal(new[] { "v2-0-0-0" }, coreManager.LoadedCores());
                    Assert.Contains("core: v2-0-0-0\nrequest: GET /v2-0-0-0/x\nbody: 0 bytes\nknown cores: \n", HostRun.Get(url + "v2-0-0-0/x"));

                    Assert.Contains("core: v1-0-0-0\nrequest: GET /v1-0-0-0/x\nbody: 0 bytes\nknown cores: v2-0-0-0\n", HostRun.Get(url + "v1-0-0-0/x"));
                    Assert.Equal(new[] { "v1-0-0-0", "v2-0-0-0" }, coreManager.LoadedCores());
                    Assert.Contains("known cores: v1-0-0-0\n", HostRun.Get(url + "v2-0-0-0/x"));

                    coreManager.Stop();
                }
                finally
                {
                    AppDomain.Unload(domain);
                }
            }
        }

        private static void DropCore(HostRun host, string coreFolder)
        {
            string target = Path.Combine(host.Dir, "Cores", "v2-0-0-0");
            HostRun.CopyDirectory(coreFolder, target);
            File.WriteAllText(Path.Combine(target, "ready.dat"), "1");
        }

        /// <summary>
        /// Reaches the host's CoreManager, as the service runs it, inside an AppDomain based in the host's folder.
        /// </summary>
        public class CoreManagerDriver : MarshalByRefObject
        {
            private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

            private readonly object _coreManager = Activator.CreateInstance(CoreManagerType, true);

            // Not a static field: Mono runs a type initializer in the domain that holds the proxy too
            private static Type CoreManagerType
            {
                get { return Type.GetType("BelvoVik.Tac.ClientServices.HostCore.CoreManager, BelvoVik.Tac.ClientServices.HostCore", true); }
            }

            private static IDictionary CoreList
            {
                get { return (IDictionary)CoreManagerType.GetField("CoreList", Private).GetValue(null); }
            }

            public void Start()
            {
                CoreManagerType.GetMethod("Start").Invoke(_coreManager, null);
            }

            public void Stop()
            {
                CoreManagerType.GetMethod("Stop").Invoke(_coreManager, null);
            }

            public void UnloadNotUsedCores()
            {
                CoreManagerType.GetMethod("UnloadNotUsedCores", Private).Invoke(_coreManager, null);
            }

            public string[] LoadedCores()
            {
                lock (CoreList)
                {
                    return CoreList.Keys.Cast<string>().OrderBy(id => id).ToArray();
                }
            }

            public void MakeIdle(string coreId)
            {
                object coreHost = CoreList[coreId];
                coreHost.GetType().GetField("_lastAccess", Private).SetValue(coreHost, DateTime.UtcNow.AddHours(-1));
            }
        }
    }
}
