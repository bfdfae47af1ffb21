using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Threading.Tasks;

namespace BrileVik {
    /// <summary>
    /// Nullable fields stay null until a check fills them. Basic sets only Version, PcName and
    /// UserName.
    /// </summary>
    internal sealed class DiagnosticsData {
        public string PcName, UserName, Version;
        public List<string> LocalIps;
        public bool? Internet;
        public int? Netbird, Radmin, Hamachi, RadminServer;
        public string AnyDeskId, AnyDeskExe;
    }

    internal sealed class VpnStatus {
        public int Netbird, Radmin, Hamachi;
    }

    internal sealed class AnyDeskInfo {
        public string Id, Exe;
    }

    /// <summary>
    /// Dijagnostički podaci o računaru za tikete: lokalne IP adrese,
    /// internet, stanje VPN/remote-access servisa, AnyDesk ID.
    ///
    /// Stanje servisa: 2 = radi i "svoj" adapter ima svoj opseg adresa,
    /// 1 = instaliran, 0 = ne postoji.
    /// </summary>
    internal static class Diagnostics {
        public static Task<T> RunAsync<T>(Func<T> check, int timeoutMs, T onTimeout = default(T)) {
            // If the check throws, the result is default(T), not onTimeout. After a timeout the
            // work keeps running in the background and its result is dropped.
            var work = Task.Run(() => { try { return check(); } catch { return default(T); } });
            return Task.WhenAny(work, Task.Delay(timeoutMs))
                       .ContinueWith(t => t.Result == work ? work.Result : onTimeout,
                                     TaskScheduler.Default);
        }

        public static DiagnosticsData Basic() {
            var d = new DiagnosticsData { Version = AppPaths.VersionString };
            // Each field is caught on its own, so one failure leaves only that field null.
            try { d.PcName = Environment.MachineName; } catch { }
            try { d.UserName = Environment.UserName; } catch { }
            return d;
        }

        public static List<string> LocalIPv4() {
            return UpIPv4Addresses()
                .Where(a => !IPAddress.IsLoopback(a))
                .Select(a => a.ToString())
                .Distinct()
                .ToList();
        }

        private static IEnumerable<IPAddress> UpIPv4Addresses() {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces()) {
                if (nic.OperationalStatus != OperationalStatus.Up ||
                    nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    continue;
                foreach (var ua in nic.GetIPProperties().UnicastAddresses) {
                    if (ua.Address.AddressFamily == AddressFamily.InterNetwork)
                        yield return ua.Address;
                }
            }
        }

        public static bool CheckInternet(string ticketUrl) {
            // Probamo više lakih URL-ova u paraleli i čim prvi uspješno odgovori
            // vraćamo true (WhenAny), bez sekvencijalnog proba-i-greši. Radi i u
            // mrežama gdje neki od proba-URL-ova nije dostupan.
            var urls = InternetProbeUrls.ToList();
            Uri uri;
            if (Uri.TryCreate(ticketUrl, UriKind.Absolute, out uri))
                urls.Add(uri.GetLeftPart(UriPartial.Authority) + "/");

            var tasks = urls.Select(u => Task.Run(() => Probe(u))).ToList();
            while (tasks.Count > 0) {
                // This blocks the caller. Each probe has its own 3 s timeouts, so when every probe
                // fails the call ends after the slowest one.
                var done = Task.WhenAny(tasks).Result;
                if (done.Result) return true;
                tasks.Remove(done);
            }
            return false;
        }

        private static readonly string[] InternetProbeUrls = {
            "http://www.msftconnecttest.com/connecttest.txt",
            "http://connectivitycheck.gstatic.com/generate_204",
            "https://www.google.com/",
            "https://www.bing.com/",
            "https://www.microsoft.com/",
            "https://www.facebook.com/",
            "https://www.cloudflare.com/"
        };

        private static readonly System.Text.RegularExpressions.Regex DigitsOnly =
            new System.Text.RegularExpressions.Regex(@"^\d{6,12}$");

        private static bool Probe(string url) {
            try { return ProbeOrThrow(url); } catch { return false; }
        }

        private static bool ProbeOrThrow(string url) {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "GET";
            request.Timeout = 3000;
            request.ReadWriteTimeout = 3000;
            // A redirect answer already proves the server is reachable. Following it would only
            // add another host that could fail.
            request.AllowAutoRedirect = false;
            request.UserAgent = "BrileVik/" + AppPaths.VersionString;
            try {
                using (request.GetResponse()) return true;
            } catch (WebException ex) {
                // The error response is disposed so its connection is not held open.
                ex.Response?.Dispose();
                switch (ex.Status) {
                    // HTTP greška (npr. 4xx/5xx) – internet radi, server odgovori
                    case WebExceptionStatus.ProtocolError:
                    // TLS greška – server je ipak dostupan
                    case WebExceptionStatus.TrustFailure:
                    // In all these cases a server answered, which means the network is up.
                    case WebExceptionStatus.SecureChannelFailure:
                        return true;
                    default:
                        // Timeouts, DNS failures and refused connections count as offline.
                        return false;
                }
            }
        }

        public static VpnStatus CheckVpns() {
            var services = ServiceController.GetServices();
            // Addresses are read once and shared by all three checks.
            var ips = UpIPv4Addresses().Select(a => a.GetAddressBytes()).ToList();
            try {
                return new VpnStatus {
                    // Netbird: 100.64.0.0/10, drugi oktet 64-127
                    Netbird = VpnState(services, ips, "netbird",
                        b => b[0] == 100 && (b[1] & 0xC0) == 0x40),
                    // Radmin VPN: 26.0.0.0/8
                    Radmin = VpnState(services, ips, "RvControlSvc", b => b[0] == 26),
                    // Hamachi: 25.0.0.0/8
                    Hamachi = VpnState(services, ips, "Hamachi2Svc", b => b[0] == 25)
                };
            } finally {
                // ServiceController objects hold handles, so every one is disposed, not only the
                // ones used.
                foreach (var sc in services) sc.Dispose();
            }
        }

        // 0 = nema servisa, 1 = instaliran (ne radi ili nema adresu iz
        // svog opsega), 2 = radi na svom opsegu.
        private static int VpnState(ServiceController[] services, List<byte[]> ips,
                                    string serviceName, Func<byte[], bool> inRange) {
            var service = services.FirstOrDefault(
                s => string.Equals(s.ServiceName, serviceName, StringComparison.OrdinalIgnoreCase));
            if (service == null) return 0;

            bool running;
            // A service whose status cannot be read counts as not running.
            try { running = service.Status == ServiceControllerStatus.Running; }
            catch { running = false; }
            if (!running || !ips.Any(inRange)) return 1;
            return 2;
        }

        public static AnyDeskInfo AnyDesk(bool runExe) {
            var info = new AnyDeskInfo { Exe = FindAnyDeskExe() };
            // Starting the executable can take up to about 6 s, so the config files are always
            // tried first. The executable runs only if the caller allows it.
            info.Id = AnyDeskIdFromConfig() ?? (runExe ? AnyDeskIdFromExe(info.Exe) : null);
            return info;
        }

        private static string AnyDeskIdFromConfig() {
            foreach (var file in AnyDeskConfigFiles()) {
                try {
                    if (!File.Exists(file)) continue;
                    foreach (var raw in File.ReadAllLines(file)) {
                        var line = raw.Trim();
                        if (!line.StartsWith("ad.anynet.id=", StringComparison.OrdinalIgnoreCase))
                            continue;
                        var id = line.Substring("ad.anynet.id=".Length).Trim();
                        // An "ad.anynet.id=" value that is not 6–12 digits is skipped, and later
                        // lines and files are still searched.
                        if (DigitsOnly.IsMatch(id)) return id;
                    }
                } catch { }
            }
            return null;
        }

        private static IEnumerable<string> AnyDeskConfigFiles() {
            var dirs = new[] {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "AnyDesk"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AnyDesk")
            };
            foreach (var root in dirs) {
                // system.conf in the folder itself is tried before the one in each subfolder. The
                // first valid ID found wins.
                yield return Path.Combine(root, "system.conf");
                string[] profiles;
                try {
                    profiles = Directory.Exists(root) ? Directory.GetDirectories(root) : new string[0];
                } catch { profiles = new string[0]; }
                foreach (var dir in profiles)
                    yield return Path.Combine(dir, "system.conf");
            }
        }

        private static string AnyDeskIdFromExe(string exe) {
            if (exe == null) return null;
            var psi = new System.Diagnostics.ProcessStartInfo(exe, "--get-id") {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true
            };
            using (var p = System.Diagnostics.Process.Start(psi)) {
                // Standard output is read asynchronously before waiting. Otherwise a full output
                // pipe could stop AnyDesk from exiting, and the wait would then always time out.
                var read = p.StandardOutput.ReadToEndAsync();
                if (!p.WaitForExit(5000)) {
                    try { p.Kill(); } catch { }
                    return null;
                }
                if (!read.Wait(1000)) return null;
                // The first run of 6–12 digits anywhere in the output is taken as the ID.
                var m = System.Text.RegularExpressions.Regex.Match(read.Result ?? "", @"\d{6,12}");
                return m.Success ? m.Value : null;
            }
        }

        // AnyDesk je često samo preuzet .exe (Downloads/, Desktop/), pa tražimo
        // apsolutnu putanju – anydesk.exe nije u Windows PATH-u.
        public static string FindAnyDeskExe() {
            foreach (var candidate in AnyDeskExeCandidates()) {
                try {
                    // Zero-length files are skipped. The first candidate that passes is returned,
                    // so the order of AnyDeskExeCandidates sets the priority.
                    if (!string.IsNullOrEmpty(candidate) &&
                        File.Exists(candidate) &&
                        new FileInfo(candidate).Length > 0)
                        return candidate;
                } catch { }
            }
            return null;
        }

        private static IEnumerable<string> AnyDeskExeCandidates() {
            var x86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            var pf = Environment.GetEnvironmentVariable("ProgramW6432")
                     ?? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            yield return Path.Combine(x86, "AnyDesk", "AnyDesk.exe");
            yield return Path.Combine(pf, "AnyDesk", "AnyDesk.exe");
            // Null or empty results from the registry are passed on and then skipped by
            // FindAnyDeskExe.
            yield return AnyDeskFromUninstallKey(Microsoft.Win32.RegistryView.Registry32);
            yield return AnyDeskFromUninstallKey(Microsoft.Win32.RegistryView.Registry64);
            // Pokrenut preuzet AnyDesk.exe (Desktop/, Downloads/).
            foreach (var path in RunningExePaths("AnyDesk")) yield return path;
            var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // Desktop je nekad preusmjeren na OneDrive pa stvarni \Desktop izostane.
            yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "AnyDesk.exe");
            yield return Path.Combine(profile, "Downloads", "AnyDesk.exe");
            // Ostale preuzete verzije (AnyDesk*.exe), najnovija prva.
            foreach (var f in NewestFiles(Path.Combine(profile, "Downloads"), "AnyDesk*.exe")) yield return f;
        }

        private static List<string> NewestFiles(string dir, string pattern) {
            try {
                if (!Directory.Exists(dir))
                    return new List<string>();
                return new DirectoryInfo(dir).GetFiles(pattern)
                                             .OrderByDescending(f => f.LastWriteTimeUtc)
                                             .Select(f => f.FullName)
                                             .ToList();
            } catch { return new List<string>(); }
        }

        // Provjeravamo oba registry prikaza (32- i 64-bitni) eksplicitno.
        private static string AnyDeskFromUninstallKey(Microsoft.Win32.RegistryView view) {
            try {
                using (var hklm = Microsoft.Win32.RegistryKey.OpenBaseKey(
                           Microsoft.Win32.RegistryHive.LocalMachine, view))
                using (var key = hklm.OpenSubKey(
                           @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\AnyDesk")) {
                    var icon = key?.GetValue("DisplayIcon") as string;
                    if (string.IsNullOrEmpty(icon)) return null;
                    // DisplayIcon po konvenciji glasi "<putanja>.exe[,<indeks-ikone>]";
                    // skida se ",<indeks-ikone>", a da li fajl postoji provjerava
                    // FindAnyDeskExe.
                    int comma = icon.LastIndexOf(',');
                    // For example, "\"C:\\AnyDesk\\AnyDesk.exe\",0" loses ",0" and then its
                    // quotes. A value that already ends in .exe is kept as it is, even if it
                    // contains a comma.
                    if (comma > 0 && !icon.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                        icon = icon.Substring(0, comma);
                    return icon.Trim().Trim('"');
                }
            } catch { return null; }
        }

        // MainModule procesa drugih sesija često nije dostupan, pa se greška
        // guta po procesu umjesto da blokira cijelu dijagnostiku.
        private static List<string> RunningExePaths(string name) {
            var list = new List<string>();
            try {
                foreach (var pr in System.Diagnostics.Process.GetProcessesByName(name)) {
                    try { list.Add(pr.MainModule.FileName); } catch { }
                    finally { pr.Dispose(); }
                }
            } catch { }
            return list;
        }

        private const int RadminServerPort = 4899;
        public static int RadminServer() {
            // Radmin Server sluša na TCP portu 4899.
            var listening = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners();
            // Any listener on this port, on any local address, counts as running, whether or not
            // the service is present.
            if (listening.Any(ep => ep.Port == RadminServerPort)) return 2;

            // Servis Radmin Servera: RServer3 ili r_server.
            var services = ServiceController.GetServices();
            try {
                // Without a listener, an installed service gives 1, whether it is running or not.
                return services.Any(s => string.Equals(s.ServiceName, "RServer3", StringComparison.OrdinalIgnoreCase)
                                      || string.Equals(s.ServiceName, "r_server", StringComparison.OrdinalIgnoreCase))
                    ? 1 : 0;
            } finally {
                foreach (var s in services) s.Dispose();
            }
        }
    }
}
