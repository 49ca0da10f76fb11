using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

// The program keeps its state in statics and resolves files against the working folder, so the
// tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Echo.Tests
{
    /// <summary>
    /// A fresh working folder for one test; the old one is restored on dispose.
    /// </summary>
    public sealed class TempDir : IDisposable
    {
        public readonly string Path;
        private readonly string previous;

        public TempDir()
        {
            previous = Directory.GetCurrentDirectory();
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "echo-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path);
            Directory.SetCurrentDirectory(Path);
        }

        public void Dispose()
        {
            Directory.SetCurrentDirectory(previous);
            try { Directory.Delete(Path, true); } catch (Exception) { }
        }
    }

    public static class Net
    {
        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// Polls until the condition holds or the time is up.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int milliseconds = 10000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            while (DateTime.Now < end)
            {
                try { if (condition()) return true; } catch (Exception) { }
                System.Threading.Thread.Sleep(50);
            }
            return condition();
        }
    }
}
