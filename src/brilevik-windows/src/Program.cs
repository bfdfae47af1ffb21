using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace BrileVik {
    internal static class Program {
        // /admin            – administrativni dijalog
        // /update           – auto-update (scheduled task)
        // bez argumenata    – otvara tiket u browseru (prečica na Desktopu)
        [STAThread]
        static void Main(string[] args) {
            var arg = args.Length > 0 ? args[0].ToLowerInvariant() : "";
            if (arg == "/update") {
                Setup.Update();
                return;
            }

            var config = AppPaths.IsInstalled ? HelpConfig.Load(AppPaths.ConfigPath) : null;
            if (arg == "/admin" || config == null) {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new AdminForm());
                return;
            }

            // Explorer predaje URL podrazumijevanom browseru.
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + Ticket(config) + "\"") {
                UseShellExecute = false
            });
        }

        // Adresa tiketa sa dijagnostikom; provjere idu paralelno, svaka sa
        // svojim timeout-om, a ona koja ne uspije ostaje izostavljena.
        internal static string Ticket(HelpConfig config) {
            var data = Diagnostics.Basic();
            var ips = Diagnostics.RunAsync(Diagnostics.LocalIPv4, 3000);
            var internet = Diagnostics.RunAsync<bool?>(() => Diagnostics.CheckInternet(config.TicketUrl), 10000);
            var vpns = Diagnostics.RunAsync(Diagnostics.CheckVpns, 3000);
            var anyDesk = Diagnostics.RunAsync(() => Diagnostics.AnyDesk(true), 7000);
            var radminServer = Diagnostics.RunAsync<int?>(() => Diagnostics.RadminServer(), 3000);

            data.LocalIps = ips.Result;
            data.Internet = internet.Result;
            if (vpns.Result != null) {
                data.Netbird = vpns.Result.Netbird;
                data.Radmin = vpns.Result.Radmin;
                data.Hamachi = vpns.Result.Hamachi;
            }
            if (anyDesk.Result != null) {
                data.AnyDeskId = anyDesk.Result.Id;
                data.AnyDeskExe = anyDesk.Result.Exe;
            }
            data.RadminServer = radminServer.Result;
            return TicketUrl.Build(config, data);
        }
    }
}
