using System;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using Xunit;

namespace BrileVik.Tests {
    public sealed class UpdateTests : IDisposable {
        private readonly Site site = new Site();

        public UpdateTests() {
            Environment.SetEnvironmentVariable("ProgramW6432", Site.TempDir());
            Directory.CreateDirectory(AppPaths.InstallDir);
            File.Copy(AppPaths.CurrentExe, AppPaths.InstalledExe);
            new HelpConfig { TicketUrl = site.Url }.Save(AppPaths.ConfigPath);
        }

        public void Dispose() {
            site.Dispose();
            File.Delete(AppPaths.ConfigPath);
        }

        [Fact]
        public void UpdateReplacesTheInstalledExeOnlyWithANewerVersion() {
            var installed = File.ReadAllBytes(AppPaths.InstalledExe);
            site.Served = null;        // 404
            Setup.Update();
            site.Served = installed;   // ista verzija
            Setup.Update();
            Assert.Equal(installed, File.ReadAllBytes(AppPaths.InstalledExe));
            Assert.Equal(new[] { AppPaths.InstalledExe }, Directory.GetFiles(AppPaths.InstallDir));

            site.Served = Build(new Version(9, 0, 0, 0));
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
