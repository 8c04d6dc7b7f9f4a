using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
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
        private static StubServer server;

        private static string Start()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            server = new StubServer(Path.Combine(Dir, "catalogue.json"), port);
            server.Start();
            string root = "http://127.0.0.1:" + port;
            Environment.SetEnvironmentVariable("PGL_BMCLAPI", root);
            Environment.SetEnvironmentVariable("PGL_MCIM", root);
            ShortenTimeout();
            return root;
        }

        /// <summary>
        /// Runs before any request, so a held answer times out in seconds rather than minutes. It is
        /// a method of its own because the JIT loads Http, and so reads the roots, when it compiles
        /// a method that names it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ShortenTimeout()
        {
            Http.Client.Timeout = TimeSpan.FromSeconds(3);
        }

        /// <summary>
        /// Holds the stand-in's answers to the next times requests for path (no query) until the
        /// returned event is set, or for 20 seconds at most.
        /// </summary>
        public static ManualResetEventSlim Hold(string path, int times = 1)
        {
            ManualResetEventSlim release = new ManualResetEventSlim();
            server.Log = line => { if (line.EndsWith(" " + path) && Interlocked.Decrement(ref times) >= 0) release.Wait(20000); };
            return release;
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
