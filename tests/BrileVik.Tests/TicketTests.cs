using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace BrileVik.Tests {
    public sealed class TicketTests {
        [Fact]
        public void TicketHoldsHelpJsonAndThisPcsDiagnostics() {
            // AnyDesk ID iz system.conf u ApplicationData (pod Mono-om XDG_CONFIG_HOME).
            var appData = Site.TempDir();
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", appData);
            Directory.CreateDirectory(Path.Combine(appData, "AnyDesk"));
            File.WriteAllText(Path.Combine(appData, "AnyDesk", "system.conf"), "ad.anynet.id=123456789\n");
            // Radmin Server sluša na TCP 4899.
            var radmin = new TcpListener(IPAddress.Loopback, 4899);
            radmin.Start();
            using (var site = new Site()) {
                try {
                    var config = new HelpConfig {
                        TicketUrl = site.Url, Department = "podrska", Id = "P-042", Firma = "Čelik"
                    };
                    var url = Program.Ticket(config);
                    Assert.StartsWith(site.Url + "?department=podrska&id=P-042&firma=%C4%8Celik" +
                                      "&pc=" + Uri.EscapeDataString(Environment.MachineName) +
                                      "&user=" + Uri.EscapeDataString(Environment.UserName) +
                                      "&version=1.0.0&ip=", url);
                    Assert.Contains("&internet=1&", url);
                    Assert.Contains("&radminServer=2&", url);
                    Assert.Contains("&anydesk=123456789", url);
                } finally {
                    radmin.Stop();
                }
            }
        }

        [Fact]
        public void BuildEscapesValuesJoinsAnExistingQueryAndLeavesOutUnknowns() {
            var config = new HelpConfig {
                TicketUrl = "https://podrska.example/new?src=help", Department = "servis", Firma = "A&B d.o.o.", Loc = ""
            };
            var data = new DiagnosticsData {
                LocalIps = new List<string> { "10.0.0.5", "26.1.2.3" }, Internet = false, Radmin = 2
            };
            Assert.Equal("https://podrska.example/new?src=help&department=servis&firma=A%26B%20d.o.o." +
                         "&ip=10.0.0.5%2C26.1.2.3&internet=0&radmin=2",
                         TicketUrl.Build(config, data));
        }

        [Theory]
        [InlineData("https://podrska.example/", true)]
        [InlineData("ftp://podrska.example/", false)]
        [InlineData("podrska.example", false)]
        public void IsValidBaseTakesOnlyAbsoluteHttpAddresses(string url, bool valid) {
            Assert.Equal(valid, TicketUrl.IsValidBase(url));
        }
    }
}
