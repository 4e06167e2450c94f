/*
 * Two WPF windows that load their layout from XAML, look up named elements, and route user actions
 * to an AppHost. MainWindow is a popup status panel that the host fills through SetStatus,
 * SetPlan, SetQuota and AddActivity. It keeps a capped, newest-first activity history, rebuilds
 * the bound list only while it is visible, and hides itself whenever it loses activation.
 * SettingsWindow reads account, folder and plan data from Config and host.Engine once, when it is
 * built. Switch changes are written back to Config and saved before the host applies them, and
 * logout and folder changes go through confirmation dialogs first.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace PelveLia
{
    /// <summary>Das kleine Statusfenster unten rechts.</summary>
    class MainWindow
    {
        private readonly Window w;
        private readonly AppHost host;
        /// <summary>
        /// Bound to ActivityList and rebuilt from activities by RefreshActivities; activities holds
        /// the raw history and is never bound directly.
        /// </summary>
        private readonly ObservableCollection<ActivityView> items = new ObservableCollection<ActivityView>();
        private readonly List<Activity> activities = new List<Activity>();

        private readonly TextBlock statusIcon, statusTitle, statusDetail, storageText, emptyText, pauseIcon, pauseText;
        private readonly Border statusBubble;
        private readonly ProgressBar statusProgress, storageBar;
        /// <summary>
        /// This one shared animation is attached to and detached from the icon's RotateTransform by
        /// SetStatus: 0 to 360 degrees every 1.2 s, repeating.
        /// </summary>
        private readonly DoubleAnimation spin = new DoubleAnimation(0, 360, new Duration(TimeSpan.FromSeconds(1.2)))
        { RepeatBehavior = RepeatBehavior.Forever };
        /// <summary>
        /// Set by Hide and read by Toggle to ignore a toggle that comes right after a hide.
        /// </summary>
        private DateTime lastHidden = DateTime.MinValue;
        /// <summary>
        /// Records whether spin is attached, so SetStatus only starts or stops the animation when
        /// the phase changes, rather than restarting it on every status update.
        /// </summary>
        private bool spinning;

        public MainWindow(AppHost host)
        {
            this.host = host;
            w = Ui.LoadWindow("MainWindow.xaml");
            Ui.Find<ImageBrush>(w, "Wordmark").ImageSource = Ui.Image("icon-180.png");
            statusIcon = Ui.Find<TextBlock>(w, "StatusIcon");
            statusTitle = Ui.Find<TextBlock>(w, "StatusTitle");
            statusDetail = Ui.Find<TextBlock>(w, "StatusDetail");
            storageText = Ui.Find<TextBlock>(w, "StorageText");
            emptyText = Ui.Find<TextBlock>(w, "EmptyText");
            pauseIcon = Ui.Find<TextBlock>(w, "PauseIcon");
            pauseText = Ui.Find<TextBlock>(w, "PauseText");
            statusBubble = Ui.Find<Border>(w, "StatusBubble");
            statusProgress = Ui.Find<ProgressBar>(w, "StatusProgress");
            storageBar = Ui.Find<ProgressBar>(w, "StorageBar");

            var list = Ui.Find<ItemsControl>(w, "ActivityList");
            list.ItemsSource = items;
            Ui.Find<Button>(w, "FolderBtn").Click += (o, e) => host.OpenFolder();
            Ui.Find<Button>(w, "OpenBtn").Click += (o, e) => host.OpenFolder();
            Ui.Find<Button>(w, "WebBtn").Click += (o, e) => host.OpenWeb("");
            Ui.Find<Button>(w, "MoreBtn").Click += (o, e) => { Hide(); host.OpenWeb("#/plans"); };
            Ui.Find<Button>(w, "SettingsBtn").Click += (o, e) => { Hide(); host.ShowSettings(); };
            Ui.Find<Button>(w, "PauseBtn").Click += (o, e) => host.TogglePause();
            // The clicked element's DataContext is the row's ActivityView, inherited by the item
            // template, so a click anywhere in a row reveals that row's file. Clicks that land
            // outside any row find no ActivityView and are ignored.
            list.MouseLeftButtonUp += (o, e) =>
            {
                var fe = e.OriginalSource as FrameworkElement;
                var av = fe != null ? fe.DataContext as ActivityView : null;
                if (av != null) host.RevealFile(av.Path);
            };
            // Hiding on deactivation also stamps lastHidden, which the Toggle debounce relies on.
            w.Deactivated += (o, e) => Hide();   // wie ein Popup: weg ist weg
        }

        public bool IsVisible { get { return w.IsVisible; } }

        /// <summary>
        /// If the window was hidden less than 300 ms ago, for example by Deactivated when the same
        /// click took focus away, Toggle does nothing instead of reopening it.
        /// </summary>
        public void Toggle()
        {
            if (w.IsVisible) Hide();
            else if ((DateTime.Now - lastHidden).TotalMilliseconds > 300) Show();
        }

        public void Show()
        {
            // unten rechts, überm Systray
            var wa = SystemParameters.WorkArea;
            // Anchors the window's bottom-right corner to the primary work area, which excludes
            // the taskbar; this depends on Width and Height having fixed values.
            w.Left = wa.Right - w.Width;
            w.Top = wa.Bottom - w.Height;
            // AddActivity skips rebuilding while hidden, so the list and its relative times are
            // refreshed here before each show.
            RefreshActivities();
            w.Show();
            w.Activate();
        }

        public void Hide()
        {
            if (!w.IsVisible) return;
            // Stamped only on a real hide, so repeated Hide calls on an already hidden window
            // don't extend the debounce.
            lastHidden = DateTime.Now;
            w.Hide();
        }

        /// <summary>
        /// A null or empty Detail hides the detail line, and a negative Progress hides the bar. For
        /// example, Progress -1 hides it, while 0.4 shows it with Value 0.4.
        /// </summary>
        public void SetStatus(SyncStatus s, bool paused)
        {
            statusTitle.Text = s.Title;
            statusDetail.Text = s.Detail ?? "";
            Ui.Show(statusDetail, !String.IsNullOrEmpty(s.Detail));
            Ui.Show(statusProgress, s.Progress >= 0);
            if (s.Progress >= 0) statusProgress.Value = s.Progress;

            string glyph, brush, bubble;
            // Each phase picks a glyph, a named resource brush and an ARGB color string for the
            // bubble; any unlisted phase takes the default set.
            switch (s.Phase)
            {
                case SyncPhase.Syncing: glyph = "\uE895"; brush = "Accent2"; bubble = "#24EE3D47"; break;
                case SyncPhase.Paused: glyph = "\uE769"; brush = "Fg2"; bubble = "#14FFFFFF"; break;
                case SyncPhase.Offline: glyph = "\uE7BA"; brush = "Orange"; bubble = "#1FFF9F0A"; break;
                case SyncPhase.Error: glyph = "\uE783"; brush = "Red"; bubble = "#1FFF453A"; break;
                case SyncPhase.SignedOut: glyph = "\uE77B"; brush = "Fg2"; bubble = "#14FFFFFF"; break;
                default: glyph = "\uE73E"; brush = "Green"; bubble = "#1F30D158"; break;
            }
            statusIcon.Text = glyph;
            statusIcon.Foreground = Ui.Brush(brush);
            statusBubble.Background = (Brush)new BrushConverter().ConvertFromString(bubble);
            // Requires the XAML to give StatusIcon a RotateTransform; otherwise this cast throws.
            var rt = (RotateTransform)statusIcon.RenderTransform;
            var spins = s.Phase == SyncPhase.Syncing;
            if (spins != spinning)
            {
                spinning = spins;
                // Passing null removes the animation, so the angle returns to its base value.
                rt.BeginAnimation(RotateTransform.AngleProperty, spins ? spin : null);
            }

            // The pause button follows the paused flag alone, independent of s.Phase.
            pauseIcon.Text = paused ? "\uE768" : "\uE769";
            pauseText.Text = paused ? "Fortsetzen" : "Pausieren";
        }

        public void SetPlan(string name, DateTime? until)
        {
            // Shows the free-plan text unless both name and until are present. Otherwise it shows
            // the name and the local date, e.g. "Pro · bis 31.12.2025".
            Ui.Find<TextBlock>(w, "PlanText").Text = String.IsNullOrEmpty(name) || until == null
                ? "Kostenloses Paket" : name + " · bis " + until.Value.ToLocalTime().ToString("dd.MM.yyyy");
            // The label depends only on until, so a plan date with an empty name still shows the
            // renewal label.
            Ui.Find<Button>(w, "MoreBtn").Content = until == null ? "Mehr Speicher" : "Verlängern";
        }

        public void SetQuota(long used, long quota)
        {
            storageText.Text = Util.FormatBytes(used) + " von " + Util.FormatBytes(quota);
            // The ratio is capped at 1, and a zero quota shows 0 instead of dividing. For 9.5 GB
            // of 10 GB the value is 0.95 and the bar turns red, since that exceeds 90%. For 12 GB
            // of 10 GB it is 1.
            storageBar.Value = quota > 0 ? Math.Min(1, (double)used / quota) : 0;
            storageBar.Foreground = quota > 0 && used > quota * 0.9 ? Ui.Brush("Red") : Ui.Brush("Accent");
        }

        public void AddActivity(Activity a)
        {
            // Newest first; once the count passes 40, the oldest entry at the end is dropped.
            activities.Insert(0, a);
            if (activities.Count > 40) activities.RemoveAt(activities.Count - 1);
            if (w.IsVisible) RefreshActivities();
        }

        private void RefreshActivities()
        {
            items.Clear();
            foreach (var a in activities)
            {
                string glyph, brush;
                switch (a.Kind)
                {
                    case ActivityKind.Upload: glyph = "\uE898"; brush = "Green"; break;
                    case ActivityKind.Download: glyph = "\uE896"; brush = "Blue"; break;
                    case ActivityKind.Delete: glyph = "\uE74D"; brush = "Fg3"; break;
                    case ActivityKind.Conflict: glyph = "\uE8C8"; brush = "Orange"; break;
                    default: glyph = "\uE783"; brush = "Red"; break;
                }
                // Splits at the last '/': "Docs/a.txt" gives folder "Docs" and name "a.txt". For
                // "a.txt", LastIndexOf returns -1, so the name is the whole path and the folder
                // gets the fixed label.
                var folder = a.Path.Contains("/") ? a.Path.Substring(0, a.Path.LastIndexOf('/')) : "PrimeCloud";
                items.Add(new ActivityView
                {
                    Icon = glyph, IconBrush = Ui.Brush(brush),
                    Name = a.Path.Substring(a.Path.LastIndexOf('/') + 1),
                    Sub = a.Message + " · " + folder + " · " + Util.Ago(a.Time),
                    Path = a.Path
                });
            }
            // The empty hint is visible only when there are no entries.
            Ui.Show(emptyText, items.Count == 0);
        }
    }

    /// <summary>Einstellungen: Konto, Ordner, Autostart.</summary>
    class SettingsWindow
    {
        private readonly Window w;
        private readonly AppHost host;
        private readonly Config cfg;

        /// <summary>
        /// Everything is read once, so later changes reach this window only through UpdateQuota and
        /// ChangeFolder.
        /// </summary>
        public SettingsWindow(AppHost host, Config cfg)
        {
            this.host = host;
            this.cfg = cfg;
            w = Ui.LoadWindow("SettingsWindow.xaml");
            Ui.Find<Image>(w, "Logo").Source = Ui.Image("icon-180.png");
            Ui.Draggable(w, Ui.Find<Border>(w, "DragArea"));

            var name = cfg.UserName ?? "";
            // Takes the uppercased first letters of up to two space-separated words: "anna maria
            // schmidt" gives "AM", and an empty name gives "".
            Ui.Find<TextBlock>(w, "Initials").Text = String.Concat(
                name.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Take(2).Select(p => Char.ToUpper(p[0])));
            Ui.Find<TextBlock>(w, "AccName").Text = name;
            Ui.Find<TextBlock>(w, "AccEmail").Text = cfg.Email;
            Ui.Find<TextBlock>(w, "FolderPath").Text = cfg.SyncFolder;
            Ui.Find<TextBlock>(w, "VersionText").Text = "PrimeCloud 1.4.0";
            var eng = host.Engine;
            // The plan line needs both an engine and PlanUntil; with no engine yet, the free-plan
            // text is shown.
            Ui.Find<TextBlock>(w, "AccPlan").Text = eng != null && eng.PlanUntil != null
                ? "Paket " + eng.PlanName + " · läuft bis " + eng.PlanUntil.Value.ToLocalTime().ToString("dd.MM.yyyy")
                : "Kostenloses Paket · mehr Speicher per Gutschein in der Web-Oberfläche";
            UpdateQuota();

            var swAuto = Ui.Find<CheckBox>(w, "SwAutostart");
            var swExpl = Ui.Find<CheckBox>(w, "SwExplorer");
            swAuto.IsChecked = cfg.Autostart;
            swExpl.IsChecked = cfg.ExplorerEntry;
            // Config is updated and saved before ApplyShellSettings is called.
            swAuto.Click += (o, e) => { cfg.Autostart = swAuto.IsChecked == true; cfg.Save(); host.ApplyShellSettings(); };
            swExpl.Click += (o, e) => { cfg.ExplorerEntry = swExpl.IsChecked == true; cfg.Save(); host.ApplyShellSettings(); };

            Ui.Find<Button>(w, "CloseBtn").Click += (o, e) => w.Close();
            Ui.Find<Button>(w, "FolderOpen").Click += (o, e) => host.OpenFolder();
            Ui.Find<Button>(w, "FolderChange").Click += (o, e) => ChangeFolder();
            Ui.Find<Button>(w, "LogoutBtn").Click += (o, e) =>
            {
                // The settings window closes before the host logs out.
                if (Ui.Confirm("Abmelden?", "Die Synchronisierung auf diesem PC stoppt. Deine Dateien im Cloud-Ordner bleiben auf dem PC und in der Cloud erhalten.", "Abmelden", true, true))
                { w.Close(); host.Logout(); }
            };
            // The log is opened only if its file exists.
            Ui.Find<Button>(w, "LogLink").Click += (o, e) => { if (System.IO.File.Exists(Log.FilePath)) Shell.OpenUrl(Log.FilePath); };
            Ui.Find<Button>(w, "WebLink").Click += (o, e) => Shell.OpenUrl("https://cloudportal.example");
        }

        public Window Window { get { return w; } }

        /// <summary>
        /// Does nothing without an engine; a zero quota shows an empty bar, as in
        /// MainWindow.SetQuota.
        /// </summary>
        public void UpdateQuota()
        {
            var eng = host.Engine;
            if (eng == null) return;
            Ui.Find<TextBlock>(w, "AccStorage").Text = Util.FormatBytes(eng.UsedBytes) + " von " + Util.FormatBytes(eng.QuotaBytes) + " belegt";
            Ui.Find<ProgressBar>(w, "AccStorageBar").Value = eng.QuotaBytes > 0 ? Math.Min(1, (double)eng.UsedBytes / eng.QuotaBytes) : 0;
        }

        private void ChangeFolder()
        {
            using (var dlg = new System.Windows.Forms.FolderBrowserDialog())
            {
                dlg.Description = "Neuen Cloud-Ordner wählen";
                dlg.ShowNewFolderButton = true;
                if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
                var p = dlg.SelectedPath;
                // Trailing backslashes are trimmed and the comparison ignores case, so "C:\Cloud\"
                // and "c:\cloud" count as the same folder and nothing happens.
                var old = (cfg.SyncFolder ?? "").TrimEnd('\\');
                if (String.Equals(p.TrimEnd('\\'), old, StringComparison.OrdinalIgnoreCase)) return;
                if (!Ui.Confirm("Ordner wechseln?",
                        "Deine Cloud wird in den neuen Ordner heruntergeladen:\n" + p +
                        "\n\nDer alte Ordner bleibt mit seinem Inhalt auf dem PC liegen, wird aber nicht mehr synchronisiert.",
                        "Wechseln", false, true)) return;
                // The shown path is updated only after host.ChangeFolder returns, so if that call
                // throws, the old path stays on screen.
                host.ChangeFolder(p);
                Ui.Find<TextBlock>(w, "FolderPath").Text = p;
            }
        }
    }
}
