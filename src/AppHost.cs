/*
 * Starts the sync client and routes each launch mode. Main handles one-shot switches for
 * uninstalling and sharing a link, runs the installer when this copy is not installed and not
 * portable, and then lets only one instance per session continue. A second launch just signals the
 * running one to show itself. Run builds the WPF application, loads the config and the tray and
 * main window, and starts either the sync engine or the login flow. It then pumps the dispatcher
 * until Exit. Engine events are passed to the UI thread, with status updates merged so only the
 * latest one is drawn.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Forms = System.Windows.Forms;

namespace PelveLia
{
    /// Herzstück: verbindet Tray, Hauptfenster, Sync-Engine und Konfiguration.
    sealed class AppHost
    {
        /// <summary>
        /// Names in the Local\ namespace are scoped to the current Windows session; the two events
        /// let other processes of this program signal the running instance.
        /// </summary>
        const string MutexName = @"Local\PelveLia.Instance";
        const string ShowEventName = @"Local\PelveLia.Show";
        const string ExitEventName = @"Local\PelveLia.Exit";

        Application app;
        Dispatcher ui;
        Config cfg;
        Tray tray;
        Updater updater;
        MainWindow main;
        SettingsWindow settings;

        public SyncEngine Engine { get; private set; }

        [STAThread]
        static int Main(string[] args)
        {
            // Each switch is an exact, case-sensitive match anywhere in args.
            bool background = args.Contains("--background");
            bool portable = args.Contains("--portable");

            if (args.Contains("--uninstall"))
                return Uninstall();
            // The path is the argument right after --share; if none follows, startup continues
            // normally.
            int shareIdx = Array.IndexOf(args, "--share");
            if (shareIdx >= 0 && shareIdx + 1 < args.Length)
                return ShareLink(args[shareIdx + 1]);

            // If the installer window throws, the error is logged and startup falls through to a
            // normal run.
            if (!portable && !Shell.IsInstalledCopy)
            {
                // Noch nicht installiert: den Assistenten zeigen, nicht gleich loslegen.
                try { return SetupWindow.RunInstaller(args.Contains("--update")); }
                catch (Exception ex) { Log.Write("Installationsfenster fehlgeschlagen, starte direkt: " + ex.Message); }
            }

            bool first;
            // first is true only when this process created the mutex; the handle is held until the
            // finally block, so the single-instance guard lasts as long as Run.
            var mutex = new Mutex(true, MutexName, out first);
            try
            {
                if (!first)
                {
                    // Läuft schon: anzeigen und beenden.
                    try { EventWaitHandle.OpenExisting(ShowEventName).Set(); } catch { }
                    return 0;
                }
                try { new AppHost().Run(background, args.Contains("--updated")); }
                catch (Exception ex)
                {
                    // The full exception goes to the log, the user only sees its message, and the
                    // exit code is 1.
                    Log.Write("Absturz: " + ex);
                    MessageBox.Show("PrimeCloud wurde unerwartet beendet:\n\n" + ex.Message,
                        "PrimeCloud", MessageBoxButton.OK, MessageBoxImage.Error);
                    return 1;
                }
            }
            finally { mutex?.Dispose(); }
            return 0;
        }

        /// Deinstallation: entfernt die Programmdateien und alle Verknüpfungen. Der Cloud-Ordner mit allen
        /// Dateien bleibt auf dem PC.
        static int Uninstall()
        {
            // A WPF Application must exist for Ui dialogs to get the theme; explicit shutdown
            // keeps it from ending when a dialog closes.
            var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            Ui.InitTheme(app);
            if (!Ui.Confirm("PrimeCloud deinstallieren?",
                "Das Programm wird entfernt. Dein Cloud-Ordner mit allen Dateien bleibt auf dem PC, und in der Cloud geht nichts verloren.",
                "Deinstallieren", true, true))
                return 1;
            // Running instances are asked to end before Shell.Uninstall removes anything.
            StopRunningInstances();
            Shell.Uninstall();
            return 0;
        }

        /// Den Link für eine Datei im Cloud-Ordner öffentlich erzeugen und in die Zwischenablage legen.
        static int ShareLink(string fullPath)
        {
            var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            Ui.InitTheme(app);

            var cfg = Config.Load();
            var token = cfg.GetToken();
            // root ends in exactly one backslash so the prefix test does not accept a sibling:
            // with root "C:\Cloud\", the path "C:\Cloud2\a.txt" is rejected.
            var root = (cfg.SyncFolder ?? "").TrimEnd('\\') + "\\";
            if (token == null || string.IsNullOrEmpty(cfg.SyncFolder)) { Ui.Info("Nicht angemeldet", "Melde dich zuerst in PrimeCloud an."); return 1; }
            if (!Path.GetFullPath(fullPath).StartsWith(root, StringComparison.OrdinalIgnoreCase))
            { Ui.Info("Nicht in der Cloud", "Teilen geht nur für Dateien und Ordner in deinem PrimeCloud-Ordner."); return 1; }

            // For example, root "C:\Cloud\" and "C:\Cloud\Docs\a.txt" give the server path
            // "Docs/a.txt".
            var rel = Path.GetFullPath(fullPath).Substring(root.Length).Replace('\\', '/');
            try
            {
                // Blocks on the async call, since no dispatcher loop runs in this one-shot mode.
                var r = new ApiClient(cfg.Server, token).CreateShare(rel).GetAwaiter().GetResult();
                var url = r.Obj("share").Str("url");
                System.Windows.Clipboard.SetText(url);
                // A true result from Confirm (the "Verwalten" button) opens the web page listing
                // shares.
                if (Ui.Confirm("Link kopiert",
                    "Der Link zu „" + Path.GetFileName(fullPath) + "“ ist in der Zwischenablage. Jeder mit dem Link kann " +
                    (Directory.Exists(fullPath) ? "den Ordner ansehen und Dateien daraus" : "die Datei") + " herunterladen.\n\n" + url,
                    "Verwalten …", false, true))
                    Shell.OpenUrl(cfg.Server.TrimEnd('/') + "/app#/shared");
                return 0;
            }
            catch (ApiException ex)
            {
                // A 404 means the server does not know the path yet; any other status shows the
                // server's message.
                Ui.Info("Teilen nicht möglich",
                    ex.Status == 404 ? "Die Datei ist noch nicht in der Cloud. Warte, bis sie hochgeladen ist, und versuch es dann noch einmal."
                                     : ex.Message);
                return 1;
            }
        }

        /// Bei der Deinstallation oder einem Update: laufende Instanzen zum Beenden auffordern und
        /// notfalls abschießen.
        internal static void StopRunningInstances()
        {
            // Setting the exit event wakes the listener thread of a running instance, which then
            // shuts it down; when no instance exists, OpenExisting throws and nothing happens.
            try { using (var h = EventWaitHandle.OpenExisting(ExitEventName)) h.Set(); } catch { }
            int me = Process.GetCurrentProcess().Id;
            foreach (var p in Process.GetProcessesByName("PelveLia").Where(p => p.Id != me))
            {
                // Each other process with this name gets 8 s to exit on its own, then is killed
                // and given up to 3 more seconds.
                try { if (!p.WaitForExit(8000)) { p.Kill(); p.WaitForExit(3000); } } catch { }
            }
            // The event is auto-reset, so a signal no listener consumed would stay set; clearing
            // it keeps an instance started later from exiting at once.
            try { using (var h = EventWaitHandle.OpenExisting(ExitEventName)) h.Reset(); } catch { }
        }

        void Run(bool background, bool updated)
        {
            app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            // Marking UI exceptions as handled keeps the application running after they are
            // logged.
            app.DispatcherUnhandledException += (s, e) => { Log.Write("UI-Fehler: " + e.Exception); e.Handled = true; };
            ui = app.Dispatcher;
            Ui.InitTheme(app);

            cfg = Config.Load();
            tray = new Tray(this);
            main = new MainWindow(this);

            // The listener starts before any window opens, so show or exit signals are honoured
            // from this point on.
            ListenForShow();

            // IsLoggedIn needs both a readable token and a sync folder; --background only
            // suppresses the window.
            if (cfg.IsLoggedIn)
            {
                StartEngine();
                if (!background) main.Show();
            }
            else
            {
                ShowLogin(expired: false);
            }

            Updater.Cleanup();
            // BeginInvoke only queues the call; it runs once app.Run starts pumping the
            // dispatcher.
            if (updated) ui.BeginInvoke(new Action(ShowWhatsNew));

            // busy is true only while an engine exists and is in the Syncing phase; the exit
            // callback is sent to the UI thread because Shutdown must run there.
            updater = new Updater(cfg,
                busy: () => Engine != null && Engine.Status.Phase == SyncPhase.Syncing,
                onAppliedExit: () => ui.BeginInvoke(new Action(Exit)));

            // Blocks until Exit calls Shutdown; only then are the updater, engine and tray
            // disposed.
            app.Run();
            updater.Dispose();
            Engine?.Dispose();
            tray.Dispose();
        }

        void ListenForShow()
        {
            // The constructor opens the event if it already exists, so other processes' Set calls
            // reach this wait; with auto-reset, each Set releases one wait.
            var show = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);
            var exit = new EventWaitHandle(false, EventResetMode.AutoReset, ExitEventName);
            // Clears a leftover exit signal so this instance does not close immediately.
            exit.Reset();
            var t = new Thread(() =>
            {
                while (true)
                {
                    // Index 0 is the show event and loops back to waiting; index 1 is the exit
                    // event and ends the loop. The thread is a background thread, so it never
                    // keeps the process alive.
                    int which = WaitHandle.WaitAny(new WaitHandle[] { show, exit });
                    if (which == 0) { ui.BeginInvoke(new Action(ShowMain)); continue; }
                    break;                             // Beenden – Aufforderung einer anderen Instanz
                }
                ui.BeginInvoke(new Action(Exit));
            })
            { IsBackground = true };
            t.Start();
        }

        void ShowLogin(bool expired)
        {
            // After a successful login, the folder setup applies the shell settings, starts the
            // engine and finally shows the main window.
            new LoginWindow(cfg, () =>
            {
                SetupWindow.RunFolder(cfg,
                    applyShell: ApplyShellSettings,
                    startEngine: () => StartEngine(),
                    whenDone: () => main.Show());
            }).Show(expired);
        }

        void ShowWhatsNew()
        {
            try
            {
                string json;
                using (var stream = Ui.Resource("changelog.json"))
                using (var reader = new StreamReader(stream, System.Text.Encoding.UTF8))
                    json = reader.ReadToEnd();
                var all = Json.Read<Dictionary<string, string[]>>(json);
                // A missing or empty changelog entry for this version only produces a tray note;
                // any failure is only logged.
                if (all == null || !all.TryGetValue("1.4.0", out var items) || items.Length == 0) { tray.Notify("PrimeCloud aktualisiert", "Version 1.4.0 ist installiert."); return; }
                Ui.Info("Neu in PrimeCloud 1.4.0", "• " + string.Join("\n• ", items));
            }
            catch (Exception e) { Log.Write("Neuigkeiten: " + e.Message); }
        }

        void StartEngine()
        {
            // Disposing the old engine first ensures only one engine runs and raises events.
            Engine?.Dispose();
            Engine = new SyncEngine(cfg, new ApiClient(cfg.Server, cfg.GetToken()));
            Engine.StatusChanged += OnStatus;
            // These handlers marshal to the UI thread with BeginInvoke; StatusChanged goes to
            // OnStatus, which does its own merged marshaling.
            Engine.ActivityAdded += a => ui.BeginInvoke(new Action(() => OnActivity(a)));
            Engine.QuotaChanged += () => ui.BeginInvoke(new Action(() =>
            {
                main.SetQuota(Engine.UsedBytes, Engine.QuotaBytes);
                main.SetPlan(Engine.PlanName, Engine.PlanUntil);
                if (settings != null) settings.UpdateQuota();
            }));
            Engine.SignedOut += () => ui.BeginInvoke(new Action(() => OnSignedOut()));
            // Autostart and Explorer integration are applied before syncing begins.
            ApplyShellSettings();
            Engine.Start();
        }

        /// <summary>
        /// 0 or 1: set while one status callback is queued on the dispatcher.
        /// </summary>
        int statusQueued;                               // nur einer wartet auf den Dispatcher
        SyncStatus pendingStatus;                       // immer der neueste
        /// <summary>
        /// Limits error notifications to one every 30 minutes.
        /// </summary>
        DateTime lastErrorNote = DateTime.MinValue;

        void OnStatus(SyncStatus s)
        {
            // Bei jeder Datei und jedem Fortschritt feuert die Engine – der Dispatcher staut sich sonst voll,
            // und die Oberfläche läuft Minuten hinterher. Nur der letzte Stand wird gezeichnet.
            pendingStatus = s;
            // Exchange returns the old flag; if it was 1, the queued callback will pick up this
            // newer pendingStatus. For example, 100 events before the dispatcher runs lead to one
            // redraw.
            if (Interlocked.Exchange(ref statusQueued, 1) == 1) return;
            ui.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                // The flag is cleared before pendingStatus is read, so a status that arrives after
                // the read queues a fresh callback instead of being lost.
                Interlocked.Exchange(ref statusQueued, 0);
                var status = pendingStatus;
                main.SetStatus(status, cfg.Paused);
                tray.SetStatus(status, cfg.Paused);
                // Fehler melden, aber nicht alle paar Sekunden
                if (status.Phase == SyncPhase.Error && (DateTime.Now - lastErrorNote).TotalMinutes > 30 && !main.IsVisible)
                { lastErrorNote = DateTime.Now; tray.Notify(status.Title, status.Detail ?? "Klicke hier für Details.", error: true); }
            }));
        }

        void OnActivity(Activity a)
        {
            main.AddActivity(a);
            // Conflicts raise a tray notification only while the main window is hidden.
            if (a.Kind == ActivityKind.Conflict && !main.IsVisible)
                tray.Notify("Konflikt bei " + Path.GetFileName(a.Path), a.Message, true);
        }

        void OnSignedOut()
        {
            // Unlike Logout, this keeps the sync folder and local state and only drops the token
            // before asking for a new login.
            if (Engine != null) { Engine.Dispose(); Engine = null; }
            cfg.SetToken(null);
            cfg.Save();
            main.Hide();
            ShowLogin(expired: true);
        }

        // ---------------------------------------------------------- Befehle

        public void ShowMain() { if (Engine == null) return; main.Show(); }
        /// <summary>
        /// Without an engine (not logged in yet), showing or toggling the window does nothing.
        /// </summary>
        public void ToggleMain() { if (Engine == null) return; main.Toggle(); }

        public void OpenFolder()
        {
            if (!string.IsNullOrEmpty(cfg.SyncFolder) && Directory.Exists(cfg.SyncFolder)) Shell.OpenFolder(cfg.SyncFolder);
        }

        public void RevealFile(string relPath)
        {
            // relPath uses forward slashes, as server paths do; a file that no longer exists falls
            // back to opening the sync folder.
            var full = Path.Combine(cfg.SyncFolder, relPath.Replace('/', '\\'));
            if (File.Exists(full)) Process.Start("explorer.exe", "/select,\"" + full + "\"");
            else OpenFolder();
        }

        public void OpenWeb(string hash = "") => Shell.OpenUrl(cfg.Server.TrimEnd('/') + "/app" + hash);
        public void SyncNow() => Engine?.Trigger(0);

        public void TogglePause()
        {
            if (Engine == null) return;
            if (cfg.Paused) Engine.Resume(); else Engine.Pause();
        }

        public void ShowSettings()
        {
            if (Engine == null) return;                  // erst anmelden
            // Only one settings window exists at a time; Closed clears the field so the next call
            // creates a new one.
            if (settings != null) { settings.Window.Activate(); return; }
            settings = new SettingsWindow(this, cfg);
            settings.Window.Closed += (s, e) => settings = null;
            settings.Window.Show();
            settings.Window.Activate();
        }

        public void ApplyShellSettings()
        {
            // Integration failures are logged rather than thrown, so the login and folder flows go
            // on.
            try
            {
                Shell.SetAutostart(cfg.Autostart);
                if (cfg.ExplorerEntry && !string.IsNullOrEmpty(cfg.SyncFolder)) Shell.AddExplorerEntry(cfg.SyncFolder);
                else Shell.RemoveExplorerEntry();
                Shell.SetContextMenu(cfg.ExplorerEntry, cfg.SyncFolder);
            }
            catch (Exception e) { Log.Write("Windows-Integration: " + e.Message); }
        }

        /// Sync-Ordner wechseln: alten sauber beenden, Zustand löschen, neu starten.
        public void ChangeFolder(string folder)
        {
            // The engine stops before its state is removed, and the new folder is saved before
            // StartEngine reads cfg.
            if (Engine != null) { Engine.Dispose(); Engine = null; }
            SyncEngine.RemoveState(cfg.UserId);
            Directory.CreateDirectory(folder);
            cfg.SyncFolder = folder;
            cfg.Save();
            StartEngine();
        }

        /// <summary>
        /// The token is read before the engine is disposed. After the await, work continues on the
        /// UI thread, and a failed server logout is ignored so the local cleanup always runs.
        /// </summary>
        public async void Logout()
        {
            var token = cfg.GetToken();
            if (Engine != null) { Engine.Dispose(); Engine = null; }
            main.Hide();
            try { if (token != null) await new ApiClient(cfg.Server, token).Logout(); } catch { }
            SyncEngine.RemoveState(cfg.UserId);
            Shell.RemoveExplorerEntry();
            Shell.SetContextMenu(false, null);
            Shell.SetAutostart(false);
            cfg.SetToken(null);
            cfg.SyncFolder = null;
            cfg.Save();
            ShowLogin(expired: false);
        }

        public void Exit()
        {
            // Ends app.Run inside Run, which then disposes the updater, engine and tray.
            app.Shutdown();
        }
    }
}
