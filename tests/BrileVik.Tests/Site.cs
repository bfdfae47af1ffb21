using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

// Testovi mijenjaju varijable okruženja i help.json pored BrileVik.exe.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrileVik.Tests {
    /// <summary>
    /// Ticket sajt na 127.0.0.1 za testove: na svaki zahtjev vraća Served
    /// (ili 404 kad je null).
    /// </summary>
    internal sealed class Site : IDisposable {
        private readonly HttpListener listener = new HttpListener();
        public readonly string Url;
        public byte[] Served = new byte[0];

        public Site() {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            listener.Prefixes.Add(Url);
            listener.Start();
            Task.Run(() => {
                while (listener.IsListening) {
                    var context = listener.GetContext();
                    var body = Served;
                    if (body == null) context.Response.StatusCode = 404;
                    else context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            });
        }

        public static string TempDir() {
            var dir = Path.Combine(Path.GetTempPath(), "brilevik-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public void Dispose() {
            listener.Close();
        }
    }
}
