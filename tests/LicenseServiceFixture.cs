using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using DRM_X5Client;
using LicenseService;

namespace MediaPackager.Tests
{
    /// <summary>Starts the license web service stand-in on a free loopback port for a test class.</summary>
    public sealed class LicenseServiceFixture : IDisposable
    {
        public const string Email = "admin@example.com";
        public const string AuthCode = "AUTH-COM-1001";

        readonly LicenseServer _server;

        public LicenseServiceFixture()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Endpoint = "http://127.0.0.1:" + port + "/";
            _server = new LicenseServer(port, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "accounts.txt"));
        }

        public string Endpoint { get; }

        /// <summary>As LoginWindow and MainWindow create it, with serviceEndpoint pointing here.</summary>
        public DrmXService NewService()
        {
            return new DrmXService(ServerKind.International, Endpoint);
        }

        public void Dispose()
        {
            _server.Dispose();
        }
    }
}
