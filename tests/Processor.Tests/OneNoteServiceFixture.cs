using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using OneNoteService;

namespace Processor.Tests
{
    /// <summary>
    /// The OneNote stand-in, started in-process on a free loopback port, writing pages under Folder.
    /// </summary>
    public sealed class OneNoteServiceFixture : IDisposable
    {
        private readonly OneNoteServer _server;

        public OneNoteServiceFixture()
        {
            // Port 0 lets the system pick a free port; the probe is stopped so the server can bind
            // it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            ApiUrl = $"http://127.0.0.1:{port}/";
            Folder = Directory.CreateTempSubdirectory().FullName;
            _server = new OneNoteServer(ApiUrl, Folder);
            // Not awaited: serving runs until Dispose closes the listener.
            _server.Start();
        }

        public string ApiUrl { get; }

        public string Folder { get; }

        public void Dispose()
        {
            _server.Dispose();
        }
    }
}
