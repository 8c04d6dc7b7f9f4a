using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using MirrorStub;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PclPglDownloader.Tests
{
    /// <summary>
    /// Starts the stand-in mirror once, on a free loopback port, and points PGL_BMCLAPI and
    /// PGL_MCIM at it before the program's Http class reads them.
    /// </summary>
    public static class Stand
    {
        public static readonly string Dir = Path.GetDirectoryName(new Uri(typeof(Stand).Assembly.CodeBase).LocalPath);
        public static readonly string Root = Start();

        private static string Start()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            new StubServer(Path.Combine(Dir, "catalogue.json"), port).Start();
            string root = "http://127.0.0.1:" + port;
            Environment.SetEnvironmentVariable("PGL_BMCLAPI", root);
            Environment.SetEnvironmentVariable("PGL_MCIM", root);
            return root;
        }

        public static string NewDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "pgl-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    /// <summary>Every test class derives from this, so the stand-in is set before any test runs.</summary>
    public abstract class OnStand
    {
        protected readonly string Root = Stand.Root;
    }
}
