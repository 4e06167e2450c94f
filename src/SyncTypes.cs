using System;
using System.Collections.Generic;
using System.Windows.Media;

namespace PelveLia
{
    enum SyncPhase { Idle, Syncing, Paused, Offline, Error, SignedOut }

    /// Was die Engine gerade tut – für Statusfenster und Tray.
    class SyncStatus
    {
        public SyncPhase Phase { get; set; }
        public string Title { get; set; }
        public string Detail { get; set; }
        public double Progress { get; set; }                    // 0..1, negativ = kein Balken
    }

    enum ActivityKind { Upload, Download, Delete, Conflict, Error }

    /// Ein Eintrag der Aktivitätsliste; die Zeit ist der Moment, in dem er entsteht.
    class Activity
    {
        public ActivityKind Kind { get; set; }
        public string Path { get; set; }
        public string Message { get; set; }
        public DateTime Time { get; set; } = DateTime.Now;
    }

    /// Eine Zeile der Aktivitätsliste, wie WPF sie bindet.
    public class ActivityView
    {
        public string Icon { get; set; }
        public Brush IconBrush { get; set; }
        public string Name { get; set; }
        public string Sub { get; set; }
        public string Path { get; set; }
    }

    /// Der gespeicherte Sync-Stand eines Ordners.
    class SyncState
    {
        public long Cursor { get; set; }
        public Dictionary<string, LocalEntry> Entries { get; set; } = new Dictionary<string, LocalEntry>();
        public List<RemoteFile> Retry { get; set; } = new List<RemoteFile>();
    }

    /// Was zuletzt abgeglichen wurde: Größe und Änderungszeit erkennen lokale Änderungen, Rev die der Cloud.
    class LocalEntry
    {
        public string Path { get; set; }
        public bool IsDir { get; set; }
        public long Size { get; set; }
        public long Ticks { get; set; }
        public string Sha { get; set; }
        public long Rev { get; set; }
    }
}
