using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Xunit;

// Testovi mijenjaju varijable okruženja i help.json pored BrileVik.exe.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrileVik.Tests {
    /// <summary>
    /// Ticket sajt na 127.0.0.1 za testove: na svaki zahtjev vraća Served
    /// (ili 404 kad je null); sa https preko HTTPS-a, sa samopotpisanim Certificate.
    /// </summary>
    internal sealed class Site : IDisposable {
        private readonly HttpListener listener = new HttpListener();
        public readonly string Url;
        public readonly X509Certificate2 Certificate;
        public byte[] Served = new byte[0];

        public Site(bool https = false) {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            Url = (https ? "https" : "http") + "://127.0.0.1:" + port + "/";
            probe.Stop();
            if (https) {
                // Mono-ov HttpListener čita certifikat i ključ porta iz
                // ApplicationData/.mono/httplistener (pod Mono-om XDG_CONFIG_HOME).
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", TempDir());
                var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                        ".mono", "httplistener", port.ToString());
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                string key = "\"" + file + ".key\"", cer = file + ".cer", output;
                Assert.Equal(0, Run("openssl", "req -x509 -newkey rsa:2048 -nodes -subj /CN=127.0.0.1 -outform DER" +
                                               " -keyout " + key + " -out \"" + cer + "\"", out output));
                Assert.Equal(0, Run("openssl", "rsa -in " + key + " -outform PVK -pvk-none -out \"" + file + ".pvk\"", out output));
                Certificate = new X509Certificate2(cer);
            }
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

        internal static int Run(string file, string arguments, out string output) {
            var psi = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            using (var p = Process.Start(psi)) {
                output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return p.ExitCode;
            }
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
