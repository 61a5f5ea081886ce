namespace Bralador.Tests.Reporting
{
    using System;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using Bralador.Stubs;

    /// <summary>One service stand-in on a free loopback port for a test class, with the setting that points the code at it.</summary>
    public abstract class StandInFixture : IDisposable
    {
        private readonly StandInServer m_Server;

        protected StandInFixture(string service, string setting)
        {
            m_Server = StandInServer.Create(service, StandInData.Load(Path.Combine(Bralador.Tests.Addin.AddinSession.BinFolder, "data", "standins.txt")));
            // Port 0 makes the system pick a free port. The probe is stopped at once so the server
            // can bind that same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            m_Server.Start(port);
            // A null setting skips the variable, for fixtures whose URL is not just the bare root.
            if (setting != null)
                Environment.SetEnvironmentVariable(setting, Url);
        }

        public string Url
        {
            get { return m_Server.Url; }
        }

        public void Dispose()
        {
            m_Server.Stop();
        }
    }

    public class OwcFixture : StandInFixture
    {
        public OwcFixture() : base("owc", Bralador.Model.Helpers.OccultWatcherCloud.URL_SETTING) { }
    }

    public class HorizonsFixture : StandInFixture
    {
        public HorizonsFixture() : base("horizons", null)
        {
            // The setting gets the root URL with the API path appended rather than the root
            // itself.
            Environment.SetEnvironmentVariable(Bralador.Model.Helpers.JplHorizonsLookup.URL_SETTING, Url + "api/horizons.api");
        }
    }

    public class OccRepFixture : StandInFixture
    {
        public OccRepFixture() : base("occrep", Bralador.Model.Helpers.OccRepClient.URL_SETTING) { }
    }

    public class IotaHubFixture : StandInFixture
    {
        public IotaHubFixture() : base("iotahub", null) { }
    }
}
