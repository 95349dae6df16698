using Misaria.Norterel.FidoStandalone.Common.Define;
using Misaria.Norterel.FidoStandalone.Common.Wcf;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using TestSupport;
using Xunit;

// The service, its data folder (StandalonePathConst.BaseDir) and its port are shared: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Logon.Tests
{
    /// <summary>
    /// The service started by its own OnStart, with Mono's registry and event log in a temp folder,
    /// BaseDir moved aside for the run, and the password the Windows stand-in (stubs/WinNative)
    /// accepts for the test user.
    /// </summary>
    public sealed class ServiceFixture : IDisposable
    {
        public const string User = "alice";
        public const string Password = "Pässw0rd";
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "Logon.Tests." + Guid.NewGuid().ToString("N"));

        private readonly TestService _service = new TestService();
        private readonly Preserved _data;

        public ServiceFixture()
        {
            Directory.CreateDirectory(Path.Combine(Root, "registry"));
            Directory.CreateDirectory(Path.Combine(Root, "eventlog"));
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(Root, "eventlog"));
            File.WriteAllText(Path.Combine(Root, "passwords"), User + ":" + Password + "\n");
            Environment.SetEnvironmentVariable("WINNATIVE_PASSWORDS", Path.Combine(Root, "passwords"));
            // A service already running here owns BaseDir and the port: leave both to it.
            var probe = new TcpListener(IPAddress.Loopback, new Uri(StandaloneWcfServiceConst.ServiceBaseAddress).Port);
            probe.Start();
            probe.Stop();
            _data = new Preserved(StandalonePathConst.BaseDir);
            try
            {
                _service.RunStart();
            }
            catch
            {
                _data.Dispose();
                throw;
            }
        }

        public void Dispose()
        {
            _service.RunStop();
            _data.Dispose();
            Directory.Delete(Root, true);
        }
    }

    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture> { }
}
