using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace BelvoVik.Tac.ClientServices.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void StartServesTheDefaultCoreUntilStopped()
        {
            using (HostRun host = new HostRun())
            {
                host.Start();
                string url = "http://localhost:" + host.Port + "/";

                Assert.True(host.IsReady, host.Log);
                Assert.Contains("Default core load done. ID: v1-0-0-0.", host.Log);
                Assert.DoesNotContain("Failed to initialize host manager", host.Log);
                string certificateFile = Directory.GetFiles(host.Dir, "*.cscrt").Single();
                string systemId = Path.GetFileNameWithoutExtension(certificateFile);
                Assert.Equal("CN=TAC-CS:" + systemId, new X509Certificate2(certificateFile, "TAC" + systemId.Substring(0, 7)).Subject);
                byte[] certificate = File.ReadAllBytes(certificateFile);

                Assert.Contains("core: v1-0-0-0\nrequest: GET /hello\nbody: 0 bytes\n", HostRun.Get(url + "hello"));
                using (WebClient client = new WebClient())
                {
                    Assert.Contains("request: POST /x\nbody: 5 bytes\n", client.UploadString(url + "x", "abcde"));
                }

                host.Stop();
                Assert.False(host.IsReady);
                Assert.Contains("HttpServer shutdown.", host.Log);
                Assert.Contains("Core v1-0-0-0: stopped.", host.Log);

                host.Start();
                Assert.True(host.IsReady, host.Log);
                Assert.Contains("CreateClientCertificate(). Exit. File already exist.", host.Log);
                Assert.Equal(certificate, File.ReadAllBytes(certificateFile));
            }
        }

        [Fact]
        public void HttpsBindingAnswersWithACertificateThatStays()
        {
            using (HostRun host = new HostRun())
            {
                int httpsPort = HostRun.FreePort();
                host.SetBindings("<add protocol=\"http\" host=\"localhost\" port=\"" + host.Port + "\" /><add protocol=\"https\" host=\"localhost\" port=\"" + httpsPort + "\" />");
                ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;

                host.Start();
                Assert.Contains("core: v1-0-0-0\nrequest: GET /hello\n", HostRun.Get("https://localhost:" + httpsPort + "/hello"));
                Assert.Contains("core: v1-0-0-0\nrequest: GET /hello\n", HostRun.Get("http://localhost:" + host.Port + "/hello"));
                string cerFile = Path.Combine(host.ConfigHome, ".mono", "httplistener", httpsPort + ".cer");
                byte[] certificate = File.ReadAllBytes(cerFile);

                host.Stop();
                host.Start();
                Assert.Contains("core: v1-0-0-0\n", HostRun.Get("https://localhost:" + httpsPort + "/hello"));
                Assert.Equal(certificate, File.ReadAllBytes(cerFile));
            }
        }

        [Fact]
        public void MissingBindingsEndTheService()
        {
            using (HostRun host = new HostRun())
            {
                host.SetBindings(string.Empty);

                host.Start();
                HostRun.Wait(() => host.HasExited, "the end of the process");

                Assert.Contains("Binding configuration is either missing or invalid.", host.Log);
                Assert.False(host.IsReady);
            }
        }

        [Fact]
        public void UnsignedDefaultCoreEndsTheService()
        {
            using (HostRun host = new HostRun())
            {
                File.Copy(Path.Combine(HostRun.Out, "test-cores", "unsigned", HostRun.CoreDllName), Path.Combine(host.Dir, HostRun.CoreDllName), true);

                host.Start();
                HostRun.Wait(() => host.HasExited, "the end of the process");

                Assert.Contains("Unable to validate files integrity", host.Log);
                Assert.Contains("Unable to load default core.", host.Log);
                Assert.False(host.IsReady);
            }
        }

        [Fact]
        public void MissingDefaultCoreEndsTheService()
        {
            using (HostRun host = new HostRun())
            {
                File.Delete(Path.Combine(host.Dir, HostRun.CoreDllName));

                host.Start();
                HostRun.Wait(() => host.HasExited, "the end of the process");

                Assert.Contains("Unable to find path to default Core DLL.", host.Log);
                Assert.False(host.IsReady);
            }
        }

        [Fact]
        public void RestartNeededExitsWithMinusOneAndStartsAgain()
        {
            using (HostRun host = new HostRun())
            {
                host.Start("TAC-RESTART-NEEDED", "1");
                HostRun.Wait(() => host.HasExited, "the end of the process");

                Assert.Equal(255, host.ExitCode);
                Assert.Contains("Engine stop command completed.", host.Log);
                Assert.False(host.IsReady);

                // As a service manager restarts it
                host.Start();
                Assert.True(host.IsReady, host.Log);
            }
        }
    }
}
