using System;
using System.Drawing;
using Forms = System.Windows.Forms;

namespace PelveLia
{
    /// Das Symbol im Infobereich der Taskleiste mit seinem Menü und den Sprechblasen.
    sealed class Tray : IDisposable
    {
        readonly AppHost host;
        readonly Forms.NotifyIcon icon;
        readonly Forms.ContextMenuStrip menu;
        readonly Forms.ToolStripMenuItem pauseItem;

        public Tray(AppHost host)
        {
            this.host = host;

            menu = new Forms.ContextMenuStrip();
            menu.Items.Add("Status anzeigen", null, (s, e) => host.ShowMain());
            menu.Items.Add("Cloud-Ordner öffnen", null, (s, e) => host.OpenFolder());
            menu.Items.Add("Im Browser öffnen", null, (s, e) => host.OpenWeb(""));
            menu.Items.Add(new Forms.ToolStripSeparator());
            menu.Items.Add("Jetzt synchronisieren", null, (s, e) => host.SyncNow());
            pauseItem = new Forms.ToolStripMenuItem("Pausieren", null, (s, e) => host.TogglePause());
            menu.Items.Add(pauseItem);
            menu.Items.Add("Einstellungen", null, (s, e) => host.ShowSettings());
            menu.Items.Add(new Forms.ToolStripSeparator());
            menu.Items.Add("Beenden", null, (s, e) => host.Exit());

            // The icon does not own the HICON from GetHicon; it lives as long as the process,
            // which is as long as the tray icon is needed.
            Icon appIcon;
            using (var stream = Ui.Resource("icon-180.png"))
            using (var bitmap = new Bitmap(stream))
                appIcon = Icon.FromHandle(bitmap.GetHicon());

            icon = new Forms.NotifyIcon
            {
                Icon = appIcon,
                Text = "PrimeCloud",
                ContextMenuStrip = menu,
                Visible = true
            };
            // Click also fires for the right button that opens the menu, so only the left one
            // toggles the status window.
            icon.MouseClick += (s, e) => { if (e.Button == Forms.MouseButtons.Left) host.ToggleMain(); };
            icon.BalloonTipClicked += (s, e) => host.ShowMain();
        }

        public void SetStatus(SyncStatus status, bool paused)
        {
            // NotifyIcon.Text wirft ab 64 Zeichen.
            var text = "PrimeCloud – " + status.Title;
            icon.Text = text.Length > 63 ? text.Substring(0, 63) : text;
            pauseItem.Text = paused ? "Fortsetzen" : "Pausieren";
        }

        public void Notify(string title, string text, bool error = false)
        {
            icon.ShowBalloonTip(5000, title, text, error ? Forms.ToolTipIcon.Error : Forms.ToolTipIcon.Info);
        }

        public void Dispose()
        {
            // Hidden first, so no dead icon stays in the notification area until the mouse passes
            // over it.
            icon.Visible = false;
            icon.Dispose();
            menu.Dispose();
        }
    }
}
