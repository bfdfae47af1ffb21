using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Reflection.Emit;
using Xunit;

namespace BrileVik.Tests {
    public sealed class UpdateTests : IDisposable {
        private readonly Site site = new Site(true);

        public UpdateTests() {
            Environment.SetEnvironmentVariable("ProgramW6432", Site.TempDir());
            Directory.CreateDirectory(AppPaths.InstallDir);
            File.Copy(AppPaths.CurrentExe, AppPaths.InstalledExe);
            // Računar vjeruje samopotpisanom certifikatu ticket sajta.
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) =>
                certificate.GetCertHashString() == site.Certificate.GetCertHashString();
        }

        public void Dispose() {
            ServicePointManager.ServerCertificateValidationCallback = null;
            site.Dispose();
            File.Delete(AppPaths.ConfigPath);
        }

        [Fact]
        public void UpdateReplacesTheInstalledExeOnlyWithANewerVersionOverHttps() {
            var installed = File.ReadAllBytes(AppPaths.InstalledExe);
            var newer = Build(new Version(9, 0, 0, 0));
            using (var http = new Site { Served = newer }) {
                new HelpConfig { TicketUrl = http.Url }.Save(AppPaths.ConfigPath);
                Setup.Update();        // ne preko HTTP-a
            }
            new HelpConfig { TicketUrl = site.Url }.Save(AppPaths.ConfigPath);
            site.Served = null;        // 404
            Setup.Update();
            site.Served = installed;   // ista verzija
            Setup.Update();
            Assert.Equal(installed, File.ReadAllBytes(AppPaths.InstalledExe));
            Assert.Equal(new[] { AppPaths.InstalledExe }, Directory.GetFiles(AppPaths.InstallDir));

            site.Served = newer;
            Setup.Update();
            Assert.Equal(new Version(9, 0, 0, 0), AssemblyName.GetAssemblyName(AppPaths.InstalledExe).Version);
            Assert.Equal(installed, File.ReadAllBytes(AppPaths.InstalledExe + ".old"));
        }

        private static byte[] Build(Version version) {
            var dir = Site.TempDir();
            var name = new AssemblyName("BrileVik") { Version = version };
            var assembly = AppDomain.CurrentDomain.DefineDynamicAssembly(name, AssemblyBuilderAccess.Save, dir);
            assembly.DefineDynamicModule("BrileVik", AppPaths.ExeName);
            assembly.Save(AppPaths.ExeName);
            return File.ReadAllBytes(Path.Combine(dir, AppPaths.ExeName));
        }
    }
}
