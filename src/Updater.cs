using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace PelveLia
{
    /// Automatische Updates: fragt den Server nach der neuesten Version, lädt eine neuere in den
    /// Datenordner, prüft sie und startet sie mit --update, sobald gerade nichts synchronisiert wird.
    sealed class Updater : IDisposable
    {
        const string FilePrefix = "PelveLia-update-";
        static readonly TimeSpan FirstCheck = TimeSpan.FromMinutes(2);
        static readonly TimeSpan Interval = TimeSpan.FromHours(6);
        static readonly TimeSpan BusyRetry = TimeSpan.FromSeconds(30);

        private readonly Config cfg;
        private readonly Func<bool> busy;
        private readonly Action onAppliedExit;
        private readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
        private readonly Timer timer;
        private DateTime nextCheck = DateTime.MinValue;
        private string ready;                                   // geladen und geprüft, wartet auf eine Pause
        private int ticking;

        public Updater(Config cfg, Func<bool> busy, Action onAppliedExit)
        {
            this.cfg = cfg;
            this.busy = busy;
            this.onAppliedExit = onAppliedExit;
            // The timer ticks every 30 s so a waiting update starts soon after a sync ends; the
            // server is asked only every few hours.
            timer = new Timer(_ => Tick(), null, FirstCheck, BusyRetry);
        }

        /// Räumt auf, was ein früheres Update im Datenordner hinterlassen hat.
        public static void Cleanup()
        {
            foreach (var f in Directory.GetFiles(Config.AppDataDir, FilePrefix + "*"))
                try { File.Delete(f); } catch { }
        }

        async void Tick()
        {
            if (Interlocked.Exchange(ref ticking, 1) == 1) return;
            try
            {
                if (ready != null || DateTime.UtcNow >= nextCheck)
                {
                    nextCheck = DateTime.UtcNow + Interval;
                    await Check();
                }
            }
            catch (Exception e) { Log.Write("Update fehlgeschlagen: " + e.Message); }
            finally { Interlocked.Exchange(ref ticking, 0); }
        }

        /// Lädt eine neuere Version, falls es eine gibt, und startet sie, wenn gerade nichts läuft.
        internal async Task Check()
        {
            if (ready == null) ready = await Fetch();
            if (ready == null || busy()) return;
            Log.Write("Update wird installiert: " + ready);
            Process.Start(ready, "--update");
            timer.Change(Timeout.Infinite, Timeout.Infinite);
            onAppliedExit();
        }

        async Task<string> Fetch()
        {
            var latest = Json.Parse(await http.GetStringAsync(cfg.Server.TrimEnd('/') + "/api/client/latest"));
            var version = new Version(latest.Str("version"));
            if (version <= typeof(Updater).Assembly.GetName().Version) return null;

            var file = Path.Combine(Config.AppDataDir, FilePrefix + version + ".exe");
            var part = file + ".part";
            using (var input = await http.GetStreamAsync(latest.Str("url")))
            using (var output = File.Create(part))
                await input.CopyToAsync(output);
            if (!string.Equals(Util.Sha256File(part), latest.Str("sha256"), StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(part);
                throw new IOException("Prüfsumme der Version " + version + " stimmt nicht.");
            }
            if (File.Exists(file)) File.Delete(file);
            File.Move(part, file);
            Log.Write("Update geladen: Version " + version);
            return file;
        }

        public void Dispose()
        {
            timer.Dispose();
            http.Dispose();
        }
    }
}
