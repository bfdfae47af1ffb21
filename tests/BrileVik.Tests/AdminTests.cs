using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml.Linq;
using Xunit;

namespace BrileVik.Tests {
    // Poslovi administrativnog dijaloga: instalacija, help.json,
    // auto-update task i prečica. Program Files i schtasks folder su privremeni.
    public sealed class AdminTests : IDisposable {
        private readonly string tasks = Site.TempDir();
        private readonly string workDir = Environment.CurrentDirectory;

        public AdminTests() {
            Environment.SetEnvironmentVariable("ProgramW6432", Site.TempDir());
            Environment.SetEnvironmentVariable("SCHTASKS_DIR", tasks);
        }

        public void Dispose() {
            File.Delete(AppPaths.ConfigPath);
            Environment.CurrentDirectory = workDir;
        }

        [Fact]
        public void InstallCopiesTheProgramAndStartsTheInstalledDialog() {
            File.WriteAllText(AppPaths.ConfigPath, "{}");
            Setup.Install();
            string output;
            // Pokrenuta instalirana kopija (/admin) se ovdje i gasi.
            Assert.Equal(0, Site.Run("pkill", "-f \"" + AppPaths.InstalledExe + " /admin\"", out output));
            Assert.Equal(File.ReadAllBytes(AppPaths.CurrentExe), File.ReadAllBytes(AppPaths.InstalledExe));
            Assert.Equal("{}", File.ReadAllText(Path.Combine(AppPaths.InstallDir, AppPaths.ConfigName)));
        }

        [Fact]
        public void SaveRefusesBadInputWritesHelpJsonAndReopenShowsIt() {
            using (var form = new AdminForm()) {
                var status = Field<Label>(form, "lblSave");
                Field<TextBox>(form, "txtUrl").Text = "ftp://podrska.example/";
                Call(form, "Save");
                Assert.Equal("Ticket URL mora biti puna adresa (https://…).", status.Text);
                Field<TextBox>(form, "txtUrl").Text = "https://podrska.example/";
                Call(form, "Save");
                Assert.Equal("Unesite šifru partnera.", status.Text);
                Assert.False(File.Exists(AppPaths.ConfigPath));

                Field<TextBox>(form, "txtId").Text = " P-042 ";
                Field<TextBox>(form, "txtFirma").Text = "Čelik Žepče";
                Field<ComboBox>(form, "cmbDepartment").SelectedIndex = 2;
                Call(form, "Save");
                Assert.Equal("Sačuvano.", status.Text);
            }
            var json = File.ReadAllText(AppPaths.ConfigPath, Encoding.UTF8);
            Assert.Contains("\"department\":\"servis\",\"id\":\"P-042\"", json);
            Assert.Contains("\"firma\":\"Čelik Žepče\"", json);

            using (var form = new AdminForm()) {
                Assert.Equal("https://podrska.example/", Field<TextBox>(form, "txtUrl").Text);
                Assert.Equal("P-042", Field<TextBox>(form, "txtId").Text);
                Assert.Equal("Čelik Žepče", Field<TextBox>(form, "txtFirma").Text);
                Assert.Equal(2, Field<ComboBox>(form, "cmbDepartment").SelectedIndex);
            }
        }

        [Fact]
        public void LoadGivesNullForMissingOrInvalidHelpJson() {
            var path = Path.Combine(Site.TempDir(), AppPaths.ConfigName);
            Assert.Null(HelpConfig.Load(path));
            File.WriteAllText(path, "{\"ticketUrl\":");
            Assert.Null(HelpConfig.Load(path));
        }

        [Fact]
        public void AutoUpdateButtonTurnsTheTaskOnAndOff() {
            using (var form = new AdminForm()) {
                var button = Field<Button>(form, "btnTask");
                Assert.Equal("Instaliraj", button.Text);
                Call(form, "ToggleTask");
                Assert.Equal("Ukloni", button.Text);
                Assert.StartsWith("Uključen", Field<Label>(form, "lblTask").Text);

                // Svaki dan u 10:00 i pri pokretanju, kao SYSTEM, BrileVik.exe /update.
                XNamespace ns = "http://schemas.microsoft.com/windows/2004/02/mit/task";
                var task = XDocument.Load(Directory.GetFiles(tasks).Single());
                Assert.EndsWith("T10:00:00", task.Descendants(ns + "StartBoundary").Single().Value);
                Assert.Equal("1", task.Descendants(ns + "DaysInterval").Single().Value);
                Assert.Single(task.Descendants(ns + "BootTrigger"));
                Assert.Equal("S-1-5-18", task.Descendants(ns + "UserId").Single().Value);
                Assert.Equal(AppPaths.InstalledExe, task.Descendants(ns + "Command").Single().Value);
                Assert.Equal("/update", task.Descendants(ns + "Arguments").Single().Value);

                Call(form, "ToggleTask");
                Assert.Equal("Instaliraj", button.Text);
                Assert.Empty(Directory.GetFiles(tasks));
            }
            // Neuspjelo brisanje baca grešku sa izlazom schtasks-a.
            var error = Assert.Throws<InvalidOperationException>(() => Setup.DeleteUpdateTask());
            Assert.StartsWith("ERROR:", error.Message);
        }

        [Fact]
        public void ShortcutIsALinkToTheInstalledExe() {
            // Mono nema zajednički Desktop: prečica ide u radni folder.
            Environment.CurrentDirectory = Site.TempDir();
            Setup.CreateShortcut();
            Assert.True(Setup.ShortcutExists());
            string info;
            Assert.Equal(0, Site.Run("lnkinfo", "\"" + AppPaths.ShortcutPath + "\"", out info));
            Assert.Matches("Local path\\s+: " + Regex.Escape(AppPaths.InstalledExe) + "\n", info);
            Assert.Matches("Working directory\\s+: " + Regex.Escape(AppPaths.InstallDir) + "\n", info);
        }

        private static T Field<T>(object owner, string name) {
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        private static void Call(object owner, string name) {
            owner.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(owner, null);
        }
    }
}
