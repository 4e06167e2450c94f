using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PelveLia
{
    /// <summary>
    /// Hält einen lokalen Ordner mit der Cloud abgeglichen.
    ///  • Cloud → Ordner: Änderungen aus dem Change-Feed (Cursor), unbemerkte Überschreibungen werden
    ///    per SHA-256 erkannt und als Konflikt danebengelegt.
    ///  • Ordner → Cloud: Dateisystem-Ereignisse, geglättet, plus Abfrage des Cloud-Stands alle 30 s.
    /// </summary>
    class SyncEngine : IDisposable
    {
        private const string TmpDirName = ".zenvofen";

        private readonly Config cfg;
        private readonly ApiClient api;
        private readonly string root;
        private readonly string tmpDir;
        private readonly string stateFile;

        private SyncState state;
        private FileSystemWatcher watcher;
        private readonly Timer debounce;
        private readonly Timer poll;
        private readonly object gate = new object();
        private bool running;
        private bool again;
        private CancellationTokenSource cts = new CancellationTokenSource();
        private bool disposed;

        private readonly Dictionary<string, long> skipped = new Dictionary<string, long>();
        private static readonly string[] IgnoredNames = { "desktop.ini", "thumbs.db", ".ds_store", TmpDirName };
        private static readonly string[] IgnoredPrefixes = { "~$", ".~lock." };
        private static readonly string[] IgnoredSuffixes = { ".tmp", ".part", ".crdownload", ".partial" };

        public event Action<SyncStatus> StatusChanged;
        public event Action<Activity> ActivityAdded;
        public event Action QuotaChanged;
        public event Action SignedOut;

        public SyncStatus Status { get; private set; }
        public long UsedBytes { get; private set; }
        public long QuotaBytes { get; private set; }
        public string PlanName { get; private set; }
        public DateTime? PlanUntil { get; private set; }
        public int SkippedCount { get { return skipped.Count; } }

        public SyncEngine(Config cfg, ApiClient api)
        {
            this.cfg = cfg;
            this.api = api;
            this.root = cfg.SyncFolder;
            this.tmpDir = Path.Combine(root, TmpDirName);
            // The state file is keyed by user and folder. The path is lowercased and trailing
            // backslashes are removed, so "C:\Sync\" and "c:\sync" share one file. The first 12
            // hex digits of the hash are used.
            string rootHash = Util.Hex(SHA256.Create().ComputeHash(
                Encoding.UTF8.GetBytes(root.ToLowerInvariant().TrimEnd('\\'))));
            this.stateFile = Path.Combine(Config.AppDataDir, "state-" + cfg.UserId + "-" + rootHash.Substring(0, 12) + ".json");
            this.Status = new SyncStatus { Phase = SyncPhase.Idle, Title = "Wird gestartet…" };
            // Both timers start disabled. Trigger restarts the one-shot debounce each time, so a
            // burst of events leads to a single run 2 s after the last one.
            this.debounce = new Timer(_ => RunCycle(), null, Timeout.Infinite, Timeout.Infinite);
            this.poll = new Timer(_ => Poll(), null, Timeout.Infinite, Timeout.Infinite);
        }

        public void Start()
        {
            Directory.CreateDirectory(root);
            var td = Directory.CreateDirectory(tmpDir);
            td.Attributes |= FileAttributes.Hidden | FileAttributes.System;
            foreach (var f in td.GetFiles("*.part"))
                try { f.Delete(); } catch { }

            LoadState();

            // Beobachten, bevor der Abgleich startet — sonst gehen Änderungen verloren.
            watcher = new FileSystemWatcher(root)
            {
                IncludeSubdirectories = true,
                InternalBufferSize = 64 * 1024,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite
            };
            // Events for ignored paths do not start a run. Renames and watcher errors always do,
            // and the full Walk in Push picks up anything a buffer overflow dropped.
            FileSystemEventHandler h = (s, e) => { if (!IsIgnoredPath(e.FullPath)) Trigger(2000); };
            watcher.Changed += h;
            watcher.Created += h;
            watcher.Deleted += h;
            watcher.Renamed += (s, e) => Trigger(2000);
            watcher.Error += (s, e) => Trigger(2000);
            watcher.EnableRaisingEvents = true;

            // The first poll comes after 30 s, then every 30 s.
            poll.Change(30_000, 30_000);
            if (cfg.Paused) SetStatus(SyncPhase.Paused, "Synchronisierung pausiert");
            else Trigger(0);
        }

        public async Task RunOnce()
        {
            if (state == null)
            {
                Directory.CreateDirectory(root);
                Directory.CreateDirectory(tmpDir);
                LoadState();
            }
            lock (gate) running = true;
            try
            {
                do
                {
                    // RunCycle sets again while RunOnce is running, which extends this loop.
                    lock (gate) again = false;
                    await SyncOnce();
                } while (again);
            }
            finally { lock (gate) { running = false; if (again) Trigger(0); } }
        }

        public void Trigger(int delayMs)
        {
            if (!disposed && !cfg.Paused) debounce.Change(delayMs, Timeout.Infinite);
        }

        public void Pause()
        {
            cfg.Paused = true; cfg.Save();
            // Cancels the token of the current run, and SyncOnce reports Paused.
            cts.Cancel();
            SetStatus(SyncPhase.Paused, "Synchronisierung pausiert");
        }

        public void Resume()
        {
            cfg.Paused = false; cfg.Save();
            // A cancelled CancellationTokenSource cannot be reset, so Resume creates a new one.
            // SyncOnce reads the token at its start.
            cts = new CancellationTokenSource();
            Trigger(0);
        }

        public void Dispose()
        {
            disposed = true;
            cts.Cancel();
            poll.Dispose();
            debounce.Dispose();
            if (watcher != null) watcher.Dispose();
            // If a run is active, its own finally in SyncOnce saves the state.
            lock (gate) { if (!running) SaveState(); }
        }

        void RunCycle()
        {
            lock (gate)
            {
                // A trigger during a run only sets again, and the running loop then repeats
                // SyncOnce.
                if (running) { again = true; return; }
                running = true;
            }
            Task.Run(async () =>
            {
                try
                {
                    do
                    {
                        lock (gate) again = false;
                        await SyncOnce();
                    } while (again && !cfg.Paused && !disposed);
                }
                finally { lock (gate) { running = false; if (again) Trigger(0); } }
            });
        }

        async void Poll()
        {
            if (cfg.Paused || disposed) return;
            // Skips polling while a run is active.
            lock (gate) { if (running) return; }
            try
            {
                JObj q = await api.Cursor();
                UpdateQuota(q.Long("used_bytes"), q.Long("quota_bytes"), q.Obj("plan"));
                // Starts a run if the cursor moved, retries are pending, locked files are waiting,
                // or the last state was not Idle. This makes Offline and Error retry every 30 s.
                if (q.Long("cursor") != state.Cursor || state.Retry.Count > 0 || localPending || Status.Phase != SyncPhase.Idle)
                    Trigger(0);
            }
            catch (ApiException ae)
            {
                if (ae.Status == 401) HandleSignedOut();
                else if (ae.IsTransient) SetStatus(SyncPhase.Offline, "Keine Verbindung", "Neuer Versuch in Kürze …");
            }
            catch (Exception ex) { Log.Write("Poll: " + ex.Message); }
        }

        async Task SyncOnce()
        {
            if (cfg.Paused) return;
            if (!Directory.Exists(root)) { SetStatus(SyncPhase.Error, "Sync-Ordner nicht gefunden", root); return; }
            var ct = cts.Token;
            try
            {
                SetStatus(SyncPhase.Syncing, "Wird synchronisiert …");
                await Pull(ct);
                bool pullAgain = await Push(ct);
                // Saves before the quota request, so a failure there keeps the progress already
                // made.
                SaveState();

                JObj q = await api.Cursor();
                UpdateQuota(q.Long("used_bytes"), q.Long("quota_bytes"), q.Obj("plan"));

                // After a conflict the loop repeats at once to pull the cloud version.
                if (pullAgain) { lock (gate) again = true; }
                else if (UsedBytes >= QuotaBytes && QuotaBytes > 0 && quotaFull)
                    SetStatus(SyncPhase.Error, "Dein Speicherplatz ist voll", "Manche Dateien konnten nicht hochgeladen werden.");
                else SetStatus(SyncPhase.Idle, "Alles auf dem neuesten Stand",
                    skipped.Count > 0 ? skipped.Count + " Datei(en) übersprungen – Name nicht erlaubt" : null);
            }
            catch (OperationCanceledException) { SetStatus(SyncPhase.Paused, "Synchronisierung pausiert"); }
            catch (ApiException ae)
            {
                if (ae.Status == 401) HandleSignedOut();
                else if (ae.IsTransient) SetStatus(SyncPhase.Offline, "Keine Verbindung", "Neuer Versuch in Kürze …");
                else { Log.Write("Sync-Fehler: " + ae.Status + " " + ae.Code + " " + ae.Message); SetStatus(SyncPhase.Error, "Fehler bei der Synchronisierung", ae.Message); }
            }
            catch (Exception ex) { Log.Write("Sync-Fehler: " + ex); SetStatus(SyncPhase.Error, "Fehler bei der Synchronisierung", ex.Message); }
            finally { SaveState(); }
        }

        // ---------------------------------------------------------------
        // Cloud → Ordner
        // ---------------------------------------------------------------
        async Task Pull(CancellationToken ct)
        {
            // Works on a copy because ApplySafe can add to state.Retry again through Defer while
            // this loop runs.
            var retry = state.Retry.ToList();
            state.Retry.Clear();
            var dirDeletes = new List<RemoteFile>();   // Baum-Löschungen kommen tiefst zuerst
            foreach (var c in retry) await ApplySafe(c, dirDeletes, ct);

            while (true)
            {
                JObj q = await api.Changes(state.Cursor);
                var changes = q.Arr("changes").Select(RemoteFile.From).ToList();
                foreach (var c in changes) await ApplySafe(c, dirDeletes, ct);
                // Folder deletions wait until every file change of the page has been applied.
                // Longest path first means children go before their parents.
                foreach (var d in dirDeletes.OrderByDescending(d => d.Path.Length)) DeleteLocalDir(d);
                dirDeletes.Clear();
                // Max keeps the cursor from moving backwards. Saving after each page means a
                // restart resumes from the last finished page.
                state.Cursor = Math.Max(state.Cursor, q.Long("cursor"));
                SaveState();
                if (!q.Bool("has_more")) break;
            }
        }

        async Task ApplySafe(RemoteFile c, List<RemoteFile> dirDeletes, CancellationToken ct)
        {
            try { await ApplyRemote(c, dirDeletes, ct); }
            catch (IOException ex) { Defer(c, ex); }
            catch (UnauthorizedAccessException ex) { Defer(c, ex); }
        }

        void Defer(RemoteFile c, Exception ex)
        {
            Log.Write("Später erneut: " + c.Path + " – " + ex.Message);
            // Keeps at most one pending change per case-insensitive path, and the newest one wins.
            state.Retry.RemoveAll(r => Key(r.Path) == Key(c.Path));
            state.Retry.Add(c);
        }

        async Task ApplyRemote(RemoteFile c, List<RemoteFile> dirDeletes, CancellationToken ct)
        {
            if (IsIgnoredRel(c.Path)) return;
            string k = Key(c.Path), full = Full(c.Path);
            LocalEntry local;
            state.Entries.TryGetValue(k, out local);

            if (c.Deleted)
            {
                if (local == null) return;
                if (local.IsDir) { dirDeletes.Add(c); return; }
                // Recycles the file only if it is untouched since the last sync. A locally edited
                // file stays on disk without an entry, so the next Push uploads it as new.
                if (File.Exists(full) && Unchanged(new FileInfo(full), local))
                {
                    Shell.Recycle(full);
                    AddActivity(ActivityKind.Delete, c.Path, "Gelöscht (auf einem anderen Gerät)");
                }
                state.Entries.Remove(k);
                return;
            }

            if (local != null && local.IsDir == c.IsDir && local.Rev == c.Rev) return;

            if (c.IsDir)
            {
                if (File.Exists(full)) ConflictRename(full);
                Directory.CreateDirectory(full);
                state.Entries[k] = new LocalEntry { Path = c.Path, IsDir = true, Rev = c.Rev };
                return;
            }

            if (Directory.Exists(full)) ConflictRename(full);   // war mal ein Ordner – anderswo technisch angelegt
            if (File.Exists(full))
            {
                var fi = new FileInfo(full);
                bool unchanged = local != null && !local.IsDir && Unchanged(fi, local);
                // Same content and untouched, so only the rev needs updating.
                if (unchanged && local.Sha == c.Sha256) { local.Rev = c.Rev; return; }
                if (!unchanged)   // stiller Schreiber – hier wird nie ungefragt etwas überschrieben
                {
                    // Edited locally, but the content already matches the cloud. It is recorded
                    // without downloading and without a conflict copy.
                    if (Util.Sha256File(full) == c.Sha256) { Adopt(c, fi); return; }
                    string keep = ConflictRename(full);
                    AddActivity(ActivityKind.Conflict, c.Path, "Konflikt – deine Version heißt jetzt „" + Path.GetFileName(keep) + "“");
                }
            }

            await DownloadTo(c, full, ct);
        }

        async Task DownloadTo(RemoteFile c, string full, CancellationToken ct)
        {
            // Downloads into the hidden temp folder and replaces the target only after the file is
            // complete. Start removes leftover .part files.
            string part = Path.Combine(tmpDir, Guid.NewGuid().ToString("N") + ".part");
            try
            {
                // Reuses a tracked file with the same hash, but only if its size and mtime still
                // match what was recorded.
                string localCopy = FindLocalCopy(c.Sha256);   // Dublette / verschobene Datei: nichts nachladen
                if (localCopy != null)
                {
                    File.Copy(localCopy, part, true);
                }
                else
                {
                    SetStatus(SyncPhase.Syncing, "Lade herunter: " + Path.GetFileName(c.Path), Util.FormatBytes(c.Size), 0);
                    await api.Download(c.Path, part, c.Sha256,
                        done => { if (c.Size > 0) SetStatus(SyncPhase.Syncing, "Lade herunter: " + Path.GetFileName(c.Path),
                            Util.FormatBytes(done) + " von " + Util.FormatBytes(c.Size), done / (double)c.Size); }, ct);
                }
                // Sets the cloud mtime before the move, so Adopt records ticks that the next Push
                // sees as unchanged.
                File.SetLastWriteTimeUtc(part, Util.FromUnixMs(c.Mtime));
                Directory.CreateDirectory(Path.GetDirectoryName(full));
                // File.Move does not overwrite, so the old file has to go first.
                if (File.Exists(full)) File.Delete(full);
                File.Move(part, full);
                Adopt(c, new FileInfo(full));
                AddActivity(ActivityKind.Download, c.Path, localCopy != null ? "Übernommen" : "Heruntergeladen");
            }
            finally { if (File.Exists(part)) try { File.Delete(part); } catch { } }
        }

        string FindLocalCopy(string sha)
        {
            if (sha == null) return null;
            foreach (var e in state.Entries.Values)
            {
                if (e.IsDir || e.Sha != sha) continue;
                string p = Full(e.Path);
                var fi = new FileInfo(p);
                if (fi.Exists && Unchanged(fi, e)) return p;
            }
            return null;
        }

        void DeleteLocalDir(RemoteFile d)
        {
            state.Entries.Remove(Key(d.Path));
            string full = Full(d.Path);
            if (!Directory.Exists(full)) return;
            try
            {
                // A folder deleted in the cloud is removed locally only if it holds no files apart
                // from ignored names. Its entry is dropped either way.
                var extra = Directory.EnumerateFileSystemEntries(full, "*", SearchOption.AllDirectories)
                    .Where(p => !Directory.Exists(p) && !IsIgnoredName(Path.GetFileName(p))).Any();
                if (!extra)
                {
                    Directory.Delete(full, true);
                    AddActivity(ActivityKind.Delete, d.Path, "Ordner gelöscht (auf einem anderen Gerät)");
                }
            }
            catch (Exception ex) { Log.Write("Ordner löschen: " + d.Path + " – " + ex.Message); }
        }

        void Adopt(RemoteFile c, FileInfo fi)
        {
            state.Entries[Key(c.Path)] = new LocalEntry
            {
                Path = c.Path, IsDir = false, Size = fi.Length,
                Ticks = fi.LastWriteTimeUtc.Ticks, Sha = c.Sha256, Rev = c.Rev
            };
        }

        // ---------------------------------------------------------------
        // Ordner → Cloud
        // ---------------------------------------------------------------
        async Task<bool> Push(CancellationToken ct)
        {
            bool pullAgain = false;
            // These flags describe only the current run.
            quotaFull = false;
            localPending = false;
            unreadable.Clear();
            var scan = new Dictionary<string, ScanItem>();
            Walk(new DirectoryInfo(root), "", scan);

            // Shortest paths first, so parents are created before their children.
            foreach (var item in scan.Values.Where(i => i.IsDir).OrderBy(i => i.Path.Length))
            {
                ct.ThrowIfCancellationRequested();
                string k = Key(item.Path);
                LocalEntry le;
                if (state.Entries.TryGetValue(k, out le) && le.IsDir) continue;
                if (skipped.ContainsKey(k)) continue;
                try
                {
                    JObj q = await api.Mkdir(item.Path);
                    RemoteFile rf = RemoteFile.From(q.Obj("file"));
                    state.Entries[k] = new LocalEntry { Path = item.Path, IsDir = true, Rev = rf.Rev };
                }
                catch (ApiException ae)
                {
                    // Transient errors and 401 propagate to SyncOnce. Any other error marks the
                    // folder as skipped.
                    if (ae.IsTransient || ae.Status == 401) throw;
                    Skip(k, 0, item.Path, ae.Message);
                }
            }

            var files = scan.Values.Where(i => !i.IsDir).ToList();
            int n = 0;
            foreach (var item in files)
            {
                ct.ThrowIfCancellationRequested();
                n++;
                string k = Key(item.Path);
                FileInfo fi = item.Info;
                LocalEntry le;
                state.Entries.TryGetValue(k, out le);
                // Size and mtime match, so no hashing is needed.
                if (le != null && !le.IsDir && Unchanged(fi, le)) continue;
                // A file skipped with a non-zero timestamp is tried again only once its mtime
                // changes.
                if (skipped.ContainsKey(k) && skipped[k] == fi.LastWriteTimeUtc.Ticks) continue;
                // Once a 507 has arrived, the remaining uploads wait for a later run.
                if (quotaFull) continue;
                string sha;
                try { sha = Util.Sha256File(fi.FullName); }
                catch (IOException) { localPending = true; continue; }   // gerade noch offen/gesperrt
                catch (UnauthorizedAccessException) { continue; }
                // The content is unchanged and only the mtime differs, so the entry is updated
                // with no upload.
                if (le != null && !le.IsDir && le.Sha == sha)   // nur Änderungsdatum anders
                {
                    le.Size = fi.Length; le.Ticks = fi.LastWriteTimeUtc.Ticks; continue;
                }
                // 0 marks a new file. Otherwise the last known rev goes along, and a 409 in reply
                // is handled as a conflict.
                long rev = le != null && !le.IsDir ? le.Rev : 0;
                string name = fi.Name;
                SetStatus(SyncPhase.Syncing, "Lade hoch: " + name, Util.FormatBytes(fi.Length), 0);
                try
                {
                    RemoteFile rf = await api.Upload(item.Path, fi.FullName, sha, fi.Length,
                        Util.ToUnixMs(fi.LastWriteTimeUtc), rev,
                        p => { if (fi.Length > 0) SetStatus(SyncPhase.Syncing, "Lade hoch: " + name, Util.FormatBytes(p) + " von " + Util.FormatBytes(fi.Length),
                            p / (double)fi.Length); }, ct);
                    state.Entries[k] = new LocalEntry { Path = item.Path, Size = fi.Length,
                        Ticks = fi.LastWriteTimeUtc.Ticks, Sha = sha, Rev = rf.Rev };
                    skipped.Remove(k);
                    AddActivity(ActivityKind.Upload, item.Path, le == null ? "Hochgeladen" : "Aktualisiert");
                    // n counts every scanned file, not only uploads. Saving periodically limits
                    // what is lost if the process stops in the middle of a long run.
                    if (n % 25 == 0) SaveState();
                }
                catch (ApiException ae)
                {
                    if (ae.IsTransient || ae.Status == 401) throw;
                    if (ae.Status == 409)   // jemand anderes war schneller – Konflikt-Prinzip
                    {
                        // The local file takes a conflict name and loses its entry. The lowered
                        // cursor makes the next Pull download the cloud version under the original
                        // name. A later Push uploads the renamed file as a new one.
                        string keep = ConflictRename(fi.FullName);
                        state.Entries.Remove(k);
                        LowerCursor(ae.Body);
                        AddActivity(ActivityKind.Conflict, item.Path, "Konflikt – deine Version heißt jetzt „" + Path.GetFileName(keep) + "“");
                        pullAgain = true;
                    }
                    else if (ae.Status == 507) { quotaFull = true; AddActivity(ActivityKind.Error, item.Path, "Speicher voll – nicht hochgeladen"); }
                    else if (ae.Status == 422) { skipped[k] = fi.LastWriteTimeUtc.Ticks; }   // Name nicht erlaubt: überspringen, nicht als Fehler werten
                    else Skip(k, fi.LastWriteTimeUtc.Ticks, item.Path, ae.Message);
                }
                catch (IOException ex) { localPending = true; Log.Write("Upload später: " + item.Path + " – " + ex.Message); }
            }

            // An entry counts as deleted only if this scan did not see it, it is not ignored, and
            // it does not lie under a folder that could not be listed. An unreadable root shows up
            // as "" and blocks every deletion. Deepest paths come first, and at equal depth files
            // come before folders, so each folder is already empty when DeleteEmptyDir runs.
            var gone = state.Entries.Values.Where(e => !scan.ContainsKey(Key(e.Path)) && !IsIgnoredRel(e.Path)
                    && !unreadable.Any(u => u.Length == 0 || Key(e.Path).StartsWith(Key(u) + "/", StringComparison.Ordinal)))
                .OrderByDescending(e => e.Path.Count(c => c == '/')).ThenBy(e => e.IsDir).ToList();
            foreach (var g in gone)
            {
                ct.ThrowIfCancellationRequested();
                string k = Key(g.Path);
                try
                {
                    if (g.IsDir) await api.DeleteEmptyDir(g.Path);
                    else await api.DeleteFile(g.Path, g.Rev);
                    state.Entries.Remove(k);
                    // Adds an activity only for the top-most removed item. Children of a folder
                    // that is also being removed get no entry of their own.
                    if (!gone.Any(x => x.IsDir && k.StartsWith(Key(x.Path) + "/", StringComparison.Ordinal)))
                        AddActivity(ActivityKind.Delete, g.Path, g.IsDir ? "Ordner gelöscht" : "Gelöscht");
                }
                catch (ApiException ae)
                {
                    if (ae.IsTransient || ae.Status == 401) throw;
                    // The entry is dropped even when the call fails. For a file, a 409 lowers the
                    // cursor so the next Pull brings the cloud version back down.
                    state.Entries.Remove(k);   // schon weg/umbenannt → entspricht dem Soll-Zustand
                    if (ae.Status == 409 && !g.IsDir) { LowerCursor(ae.Body); pullAgain = true; }
                    else if (ae.Status != 409) Log.Write("Löschen fehlgeschlagen: " + g.Path + " – " + ae.Message);
                }
            }
            return pullAgain;
        }

        void LowerCursor(JObj errorBody)
        {
            JObj rf = errorBody != null ? errorBody.Obj("file") : null;
            long rev = rf != null ? rf.Long("rev") : 0;
            // Moves the cursor to just below the rev in the error body, but never raises it and
            // never takes it below 0. For example, cursor 120 with rev 95 gives 94, and cursor 50
            // with rev 95 stays 50. If the body has no file object, rev is 0 and the cursor drops
            // to 0, so the next Pull reads the change feed from the start.
            state.Cursor = Math.Max(0, Math.Min(state.Cursor, rev - 1));
        }

        void Skip(string key, long ticks, string path, string reason)
        {
            if (!skipped.ContainsKey(key)) AddActivity(ActivityKind.Error, path, reason);
            skipped[key] = ticks;
        }

        // ---------------------------------------------------------------
        // Lokale Bestandsaufnahme
        // ---------------------------------------------------------------
        void Walk(DirectoryInfo dir, string rel, Dictionary<string, ScanItem> into)
        {
            IEnumerable<FileSystemInfo> items;
            // ToList makes listing errors happen inside the try. The relative path of an
            // unreadable folder goes into unreadable.
            try { items = dir.EnumerateFileSystemInfos().ToList(); }
            catch (Exception ex) { Log.Write("Ordner nicht lesbar: " + dir.FullName + " – " + ex.Message); unreadable.Add(rel); return; }
            foreach (FileSystemInfo fsi in items)
            {
                // Reparse points are neither listed nor followed.
                if (IsIgnoredName(fsi.Name) || (fsi.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                string rp = rel.Length == 0 ? fsi.Name : rel + "/" + fsi.Name;
                bool isDir = (fsi.Attributes & FileAttributes.Directory) != 0;
                into[Key(rp)] = new ScanItem { Path = rp, IsDir = isDir, Info = fsi as FileInfo };
                if (isDir) Walk((DirectoryInfo)fsi, rp, into);
            }
        }

        private class ScanItem { public string Path; public bool IsDir; public FileInfo Info; }

        /// <summary>
        /// Paths that differ only in case map to the same key.
        /// </summary>
        static string Key(string path) { return path.ToLowerInvariant(); }
        string Full(string path) { return Path.Combine(root, path.Replace('/', '\\')); }

        /// <summary>
        /// Compares only size and exact UTC mtime ticks, never content.
        /// </summary>
        static bool Unchanged(FileInfo fi, LocalEntry e) { return fi.Length == e.Size && fi.LastWriteTimeUtc.Ticks == e.Ticks; }

        static bool IsIgnoredName(string name)
        {
            string n = name.ToLowerInvariant();
            return IgnoredNames.Contains(n)
                || IgnoredPrefixes.Any(n.StartsWith)
                || IgnoredSuffixes.Any(n.EndsWith);
        }

        /// <summary>
        /// One ignored segment excludes the whole path, for example "a/.zenvofen/x".
        /// </summary>
        static bool IsIgnoredRel(string rel) { return rel.Split('/').Any(IsIgnoredName); }

        bool IsIgnoredPath(string full)
        {
            // The root itself is never ignored.
            if (full.Length <= root.Length) return false;
            return IsIgnoredRel(full.Substring(root.Length).TrimStart('\\').Replace('\\', '/'));
        }

        /// <summary>
        /// Verschiebt eine lokale Datei/einen Ordner unter einen „Konflikt“-Namen und gibt den neuen
        /// Pfad zurück. Niemals überschreiben, niemals löschen.
        /// </summary>
        string ConflictRename(string full)
        {
            string dir = Path.GetDirectoryName(full);
            bool isDir = Directory.Exists(full);
            string baseName = isDir ? Path.GetFileName(full) : Path.GetFileNameWithoutExtension(full);
            string ext = isDir ? "" : Path.GetExtension(full);
            string suffix = " (Konflikt " + Environment.MachineName + " " + DateTime.Now.ToString("yyyy-MM-dd HHmm") + ")";
            string target;
            int n = 1;
            do
            {
                // The counter starts at 2, so names run "x (Konflikt M t).txt", then "x (Konflikt
                // M t) 2.txt".
                target = Path.Combine(dir, baseName + suffix + (n > 1 ? " " + n : "") + ext);
                n++;
            } while (File.Exists(target) || Directory.Exists(target));
            if (isDir) Directory.Move(full, target); else File.Move(full, target);
            return target;
        }

        // ---------------------------------------------------------------
        // Status / Datei
        // ---------------------------------------------------------------
        void LoadState()
        {
            try
            {
                if (File.Exists(stateFile))
                {
                    state = Json.Read<SyncState>(File.ReadAllText(stateFile, Encoding.UTF8));
                    // Collections missing from older or partial JSON are filled in. A file that
                    // cannot be read falls back to a fresh state.
                    if (state.Entries == null) state.Entries = new Dictionary<string, LocalEntry>();
                    if (state.Retry == null) state.Retry = new List<RemoteFile>();
                    return;
                }
            }
            catch (Exception ex) { Log.Write("Status-Datei defekt, starte neu: " + ex.Message); }
            state = new SyncState();
        }

        public static void RemoveState(long userId)
        {
            // Removes the state of every sync folder belonging to this user.
            foreach (string f in Directory.GetFiles(Config.AppDataDir, "state-" + userId + "-*.json"))
                try { File.Delete(f); } catch { }
        }

        void SaveState()
        {
            // Serializes saves between the sync task and Dispose.
            try { lock (stateFile) Util.WriteAtomic(stateFile, Encoding.UTF8.GetBytes(Json.Write(state))); }
            catch (Exception ex) { Log.Write("Status speichern: " + ex.Message); }
        }

        void SetStatus(SyncPhase phase, string title, string detail = null, double progress = -1)
        {
            Status = new SyncStatus { Phase = phase, Title = title, Detail = detail, Progress = progress };
            // Handlers run on the timer or task thread that raised the change.
            if (StatusChanged != null) StatusChanged(Status);
        }

        void AddActivity(ActivityKind kind, string path, string msg)
        {
            if (ActivityAdded != null) ActivityAdded(new Activity { Kind = kind, Path = path, Message = msg });
        }

        void UpdateQuota(long used, long quota, JObj plan)
        {
            UsedBytes = used; QuotaBytes = quota;
            if (plan != null)
            {
                PlanName = plan.Str("name");
                DateTime until;
                // Null if "until" is missing or cannot be parsed. Plan fields change only when a
                // plan object is present.
                PlanUntil = plan.Has("until") && DateTime.TryParse(plan.Str("until"),
                    System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal, out until)
                    ? (DateTime?)until : null;
            }
            if (QuotaChanged != null) QuotaChanged();
        }

        void HandleSignedOut()
        {
            SetStatus(SyncPhase.SignedOut, "Abgemeldet", "Bitte melde dich erneut an.");
            if (SignedOut != null) SignedOut();
        }

        private bool quotaFull; private bool localPending;
        private readonly List<string> unreadable = new List<string>();   // Ordner, deren Inhalt diesmal fehlt – nichts darin gilt als gelöscht
    }
}
