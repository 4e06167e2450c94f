using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.VisualBasic.FileIO;
using Microsoft.Win32;

namespace PelveLia
{
    /// Die Windows-Anbindung: Installation, Autostart, Explorer-Eintrag, Kontextmenü, Papierkorb.
    /// Alles nur für den angemeldeten Benutzer (HKCU und der lokale Anwendungsdatenordner).
    /// Die Klasse hat bewusst keine statischen Felder oder Initialisierer: die Sync-Tests rufen
    /// Recycle unter Mono auf, und beim Laden der Klasse darf nichts Windows-Eigenes anlaufen.
    static class Shell
    {
        // Fest vergebene CLSID für den Eintrag im Navigationsbereich des Explorers.
        const string NamespaceGuid = "{4684087E-4FF6-4882-A17A-B09F87E6DD13}";
        const string ClsidKey = @"Software\Classes\CLSID\" + NamespaceGuid;
        const string NamespaceKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Desktop\NameSpace\" + NamespaceGuid;
        const string NewStartPanelKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\HideDesktopIcons\NewStartPanel";
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        const string RunValue = "PrimeCloud";
        const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\PelveLia";
        const string FileMenuKey = @"Software\Classes\*\shell\PelveLia.Share";
        const string FolderMenuKey = @"Software\Classes\Directory\shell\PelveLia.Share";

        const int SHCNE_ASSOCCHANGED = 0x08000000;
        const uint SHCNF_IDLIST = 0;

        [DllImport("shell32.dll")]
        static extern void SHChangeNotify(int eventId, uint flags, IntPtr item1, IntPtr item2);

        /// Der Installationsordner, z. B. %LOCALAPPDATA%\Programs\PrimeCloud.
        static string InstallDir
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Programs", "PrimeCloud");
            }
        }

        /// Die installierte Programmdatei. Der Name bleibt PelveLia.exe, weil
        /// AppHost.StopRunningInstances laufende Instanzen über diesen Prozessnamen findet.
        public static string InstalledExe { get { return Path.Combine(InstallDir, "PelveLia.exe"); } }

        /// Läuft gerade die installierte Kopie?
        public static bool IsInstalledCopy
        {
            get
            {
                return string.Equals(Path.GetFullPath(Assembly.GetEntryAssembly().Location),
                    Path.GetFullPath(InstalledExe), StringComparison.OrdinalIgnoreCase);
            }
        }

        static string ShortcutPath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "PrimeCloud.lnk"); }
        }

        // ---------------------------------------------------------- Installation

        /// Kopiert das laufende Programm in den Installationsordner und trägt Startmenü und
        /// Deinstallation ein. Läuft auf einem Thread-Pool-Thread: hier nichts von WPF anfassen.
        public static void Install()
        {
            Directory.CreateDirectory(InstallDir);
            // Overwrites an older copy; the setup stops running instances first, so the file is
            // not locked.
            File.Copy(Assembly.GetEntryAssembly().Location, InstalledExe, true);

            CreateShortcut(ShortcutPath, InstalledExe);

            using (var k = Registry.CurrentUser.CreateSubKey(UninstallKey))
            {
                k.SetValue("DisplayName", "PrimeCloud");
                k.SetValue("DisplayVersion", "1.4.0");
                k.SetValue("DisplayIcon", InstalledExe);
                k.SetValue("InstallLocation", InstallDir);
                k.SetValue("UninstallString", "\"" + InstalledExe + "\" --uninstall");
                k.SetValue("NoModify", 1, RegistryValueKind.DWord);
                k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            }
        }

        /// Startmenü-Verknüpfung über das COM-Objekt WScript.Shell (spätes Binden, ohne Interop-Assembly).
        static void CreateShortcut(string lnkPath, string target)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(lnkPath));
            var shellType = Type.GetTypeFromProgID("WScript.Shell", true);
            object shell = Activator.CreateInstance(shellType);
            object link = null;
            try
            {
                link = shellType.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnkPath });
                var linkType = link.GetType();
                linkType.InvokeMember("TargetPath", BindingFlags.SetProperty, null, link, new object[] { target });
                linkType.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, link, new object[] { Path.GetDirectoryName(target) });
                linkType.InvokeMember("IconLocation", BindingFlags.SetProperty, null, link, new object[] { target + ",0" });
                linkType.InvokeMember("Description", BindingFlags.SetProperty, null, link, new object[] { "PrimeCloud" });
                linkType.InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
            }
            finally
            {
                if (link != null) Marshal.FinalReleaseComObject(link);
                Marshal.FinalReleaseComObject(shell);
            }
        }

        /// Entfernt alles, was Install und die Einstellungen angelegt haben. Konfiguration und
        /// Cloud-Ordner bleiben.
        public static void Uninstall()
        {
            SetAutostart(false);
            RemoveExplorerEntry();
            SetContextMenu(false, null);
            if (File.Exists(ShortcutPath)) File.Delete(ShortcutPath);
            Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);

            // Die laufende Kopie kann sich nicht selbst löschen: ein verstecktes cmd wartet, bis
            // dieser Prozess beendet ist, und räumt dann den Ordner weg.
            if (Directory.Exists(InstallDir))
            {
                Process.Start(new ProcessStartInfo("cmd.exe",
                    "/c timeout /t 3 /nobreak >nul & rmdir /s /q \"" + InstallDir + "\"")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    // cmd must not sit inside the folder it removes, or rmdir cannot delete it.
                    WorkingDirectory = Path.GetTempPath()
                });
            }
        }

        // ---------------------------------------------------------- Öffnen

        /// Öffnet eine Adresse oder Datei mit dem zugehörigen Programm.
        public static void OpenUrl(string target)
        {
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
        }

        public static void OpenFolder(string path)
        {
            Process.Start("explorer.exe", "\"" + path + "\"");
        }

        // ---------------------------------------------------------- Einstellungen

        /// Beim Anmelden an Windows im Hintergrund starten – oder eben nicht.
        public static void SetAutostart(bool on)
        {
            using (var k = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                if (on) k.SetValue(RunValue, "\"" + InstalledExe + "\" --background");
                else k.DeleteValue(RunValue, false);
            }
        }

        /// Der Cloud-Ordner als eigener Eintrag im Navigationsbereich des Explorers
        /// (die Registrierung für Cloud-Speicher pro Benutzer).
        public static void AddExplorerEntry(string folder)
        {
            using (var k = Registry.CurrentUser.CreateSubKey(ClsidKey))
            {
                k.SetValue("", "PrimeCloud");
                k.SetValue("System.IsPinnedToNameSpaceTree", 1, RegistryValueKind.DWord);
                k.SetValue("SortOrderIndex", 0x42, RegistryValueKind.DWord);
            }
            using (var k = Registry.CurrentUser.CreateSubKey(ClsidKey + @"\DefaultIcon"))
                k.SetValue("", InstalledExe + ",0");
            using (var k = Registry.CurrentUser.CreateSubKey(ClsidKey + @"\InProcServer32"))
                k.SetValue("", @"%SystemRoot%\system32\shell32.dll", RegistryValueKind.ExpandString);
            using (var k = Registry.CurrentUser.CreateSubKey(ClsidKey + @"\Instance"))
                k.SetValue("CLSID", "{0E5AAE11-A475-4c5b-AB00-C66DE400274E}");
            using (var k = Registry.CurrentUser.CreateSubKey(ClsidKey + @"\Instance\InitPropertyBag"))
            {
                k.SetValue("TargetFolderPath", folder, RegistryValueKind.ExpandString);
                k.SetValue("Attributes", 0x11, RegistryValueKind.DWord);
            }
            using (var k = Registry.CurrentUser.CreateSubKey(ClsidKey + @"\ShellFolder"))
            {
                k.SetValue("FolderValueFlags", 0x28, RegistryValueKind.DWord);
                k.SetValue("Attributes", unchecked((int)0xF080004D), RegistryValueKind.DWord);
            }
            using (var k = Registry.CurrentUser.CreateSubKey(NamespaceKey))
                k.SetValue("", "PrimeCloud");
            // Nur im Navigationsbereich, nicht zusätzlich auf dem Desktop.
            using (var k = Registry.CurrentUser.CreateSubKey(NewStartPanelKey))
                k.SetValue(NamespaceGuid, 1, RegistryValueKind.DWord);

            SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_IDLIST, IntPtr.Zero, IntPtr.Zero);
        }

        public static void RemoveExplorerEntry()
        {
            Registry.CurrentUser.DeleteSubKeyTree(ClsidKey, false);
            Registry.CurrentUser.DeleteSubKeyTree(NamespaceKey, false);
            using (var k = Registry.CurrentUser.OpenSubKey(NewStartPanelKey, true))
                if (k != null) k.DeleteValue(NamespaceGuid, false);

            SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_IDLIST, IntPtr.Zero, IntPtr.Zero);
        }

        /// „PrimeCloud-Link kopieren“ im Kontextmenü von Dateien und Ordnern – nur innerhalb des
        /// Cloud-Ordners. Aus (oder ohne Ordner) entfernt beide Einträge.
        public static void SetContextMenu(bool on, string folder)
        {
            if (!on || string.IsNullOrEmpty(folder))
            {
                Registry.CurrentUser.DeleteSubKeyTree(FileMenuKey, false);
                Registry.CurrentUser.DeleteSubKeyTree(FolderMenuKey, false);
                return;
            }
            // The trailing backslash limits the match to items inside the folder, so neither the
            // folder itself nor a sibling such as "Cloud2" gets the entry; AppHost.ShareLink
            // checks the same prefix.
            string appliesTo = "System.ItemPathDisplay:~<\"" + folder.TrimEnd('\\') + "\\\"";
            foreach (var key in new[] { FileMenuKey, FolderMenuKey })
            {
                using (var k = Registry.CurrentUser.CreateSubKey(key))
                {
                    k.SetValue("", "PrimeCloud-Link kopieren");
                    k.SetValue("Icon", InstalledExe);
                    k.SetValue("AppliesTo", appliesTo);
                }
                using (var k = Registry.CurrentUser.CreateSubKey(key + @"\command"))
                    k.SetValue("", "\"" + InstalledExe + "\" --share \"%1\"");
            }
        }

        // ---------------------------------------------------------- Papierkorb

        /// Verschiebt eine Datei in den Papierkorb statt sie endgültig zu löschen.
        public static void Recycle(string path)
        {
            FileSystem.DeleteFile(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
        }
    }
}
