using System;
using System.IO;

namespace BrileVik {
    /// <summary>
    /// Centralni izvor svih putanja, konstanti i informacija o verziji.
    /// Mijenja se na jednom mjestu.
    /// </summary>
    internal static class AppPaths {
        public const string ExeName = "BrileVik.exe";
        public const string ConfigName = "help.json";

        public const string TaskName = "LanmeTix\\HelpUpdate";
        public const string ShortcutName = "LanmeTix pomoć.lnk";

        // ProgramW6432 sadrži pravi 64-bitni "Program Files" folder i kada
        // se ista .exe izvršava kao 32-bitni proces na 64-bitnoj Windows
        // instalaciji (gdje bi %ProgramFiles% dao "(x86)").
        public static string InstallDir {
            get {
                var programFiles = Environment.GetEnvironmentVariable("ProgramW6432");
                if (string.IsNullOrEmpty(programFiles))
                    programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                // The result is "<Program Files>\LanmeTix\Help", the same for 32- and 64-bit
                // processes.
                return Path.Combine(programFiles, "LanmeTix", "Help");
            }
        }

        public static string InstalledExe {
            get { return Path.Combine(InstallDir, ExeName); }
        }

        public static string CurrentExe {
            // This is the location of the running assembly. A copy started from Downloads gives
            // that folder.
            get { return Path.GetFullPath(typeof(AppPaths).Assembly.Location); }
        }

        public static string CurrentDir {
            get { return Path.GetDirectoryName(CurrentExe); }
        }

        public static string ConfigPath {
            // help.json sits next to the running executable, not in InstallDir. A copy that is not
            // installed therefore reads its own file.
            get { return Path.Combine(CurrentDir, ConfigName); }
        }

        public static bool IsInstalled {
            get {
                // Trailing backslashes are trimmed and case is ignored, so "C:\X\" and "c:\x"
                // count as the same folder.
                return string.Equals(CurrentDir.TrimEnd('\\'),
                                     Path.GetFullPath(InstallDir).TrimEnd('\\'),
                                     StringComparison.OrdinalIgnoreCase);
            }
        }

        public static string ShortcutPath {
            get {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
                    ShortcutName);
            }
        }

        // Prikazuje se samo major.minor.build – revision broj
        // se ne prikazuje.
        public static Version CurrentVersion {
            get { return typeof(AppPaths).Assembly.GetName().Version; }
        }

        public static string VersionString {
            get {
                var v = CurrentVersion;
                return v.Build < 0
                    ? string.Format("{0}.{1}", v.Major, v.Minor)
                    : string.Format("{0}.{1}.{2}", v.Major, v.Minor, v.Build);
            }
        }
    }
}
