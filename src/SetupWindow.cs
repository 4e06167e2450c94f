/*
 * Drives one WPF setup window through three flows: installing or updating the program, and setting
 * up the sync folder. RunInstaller and RunFolder each build a SetupWindow, switch it to the
 * progress view with ShowProgress, then await Step once per stage on the UI thread. Each Step adds
 * a row, runs optional background work and then optional UI-thread work, and moves the bar to
 * done/total. Finish swaps the texts and plays the done animation. On an exception, a flow shows
 * the message and the close button instead. ShowProgress must run before the first Step, because
 * Step divides by the count it sets.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace PelveLia
{
    // Das Installationsfenster beim ersten Start bzw. beim Ersetzen einer
    // Version, und das Einrichten des Cloud-Ordners.
    internal class SetupWindow
    {
        /// <summary>
        /// Picks the opening texts, whether the close button is visible at first, and whether
        /// ShowProgress rewrites the title.
        /// </summary>
        public enum Mode { Install, Update, Folder }

        private readonly Window w;
        private readonly Mode mode;
        private readonly StackPanel steps;
        private readonly ProgressBar bar;
        /// <summary>
        /// total is the step count from ShowProgress and done counts finished steps; the bar target
        /// is done/total, so after the second of three steps it is 2/3 ≈ 0.67.
        /// </summary>
        private int total, done;

        public SetupWindow(Mode mode)
        {
            this.mode = mode;
            w = Ui.LoadWindow("Setup.xaml");
            Ui.Find<ImageBrush>(w, "Logo").ImageSource = Ui.Image("icon-180.png");
            Ui.Draggable(w, Ui.Find<Grid>(w, "DragArea"));
            steps = Ui.Find<StackPanel>(w, "Steps");
            bar = Ui.Find<ProgressBar>(w, "Bar");
            Ui.Find<Button>(w, "CloseBtn").Click += (s, e) => w.Close();

            // Only a fresh install can be closed before it starts; update and folder flows show
            // the close button again only after a failure.
            Ui.Show(Ui.Find<Button>(w, "CloseBtn"), mode == Mode.Install);
            switch (mode)
            {
                case Mode.Install:
                    Text("Willkommen bei PrimeCloud",
                         "Deine Dateien auf allen Geräten – automatisch abgeglichen, sicher gespeichert.");
                    break;
                case Mode.Update:
                    Text("PrimeCloud wird aktualisiert", "Einen Moment – danach geht es genau dort weiter, wo du warst.");
                    break;
                default:
                    Text("Dein Cloud-Ordner wird eingerichtet", "Gleich ist alles bereit.");
                    break;
            }
            // The intro animation starts once the window has loaded, not while the constructor is
            // still running.
            w.Loaded += (s, e) => PlayIntro();
        }

        public Window Window { get { return w; } }

        private void Text(string title, string sub)
        {
            Ui.Find<TextBlock>(w, "SetupTitle").Text = title;
            Ui.Find<TextBlock>(w, "Sub").Text = sub;
        }

        // Der Installationsablauf.
        public static int RunInstaller(bool update)
        {
            // The application keeps running until Shutdown is called explicitly, either by launch
            // or by the window's Closed handler.
            var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            Ui.InitTheme(app);
            var s = new SetupWindow(update ? Mode.Update : Mode.Install);
            // The install lambda captures this local; it becomes 1 on failure and is returned once
            // app.Run has ended.
            int exit = 0;

            Func<Task> install = async () =>
            {
                try
                {
                    // The three awaited steps match the count of 3 passed to ShowProgress; the
                    // third has no work, so it only shows its row for the minimum time and
                    // advances the bar to 1.
                    await s.Step("Laufende Version beenden", () => AppHost.StopRunningInstances());
                    await s.Step(update ? "Neue Version installieren" : "PrimeCloud installieren",
                                 () => Shell.Install());
                    await s.Step("Startmenü und Deinstallation eintragen", null);
                    s.Finish(update ? "Aktualisiert!" : "Installiert!",
                             update ? "PrimeCloud startet neu." : "Melde dich gleich an und wähle deinen Cloud-Ordner.");
                    Action launch = () =>
                    {
                        // An update relaunches the installed program with background flags, while
                        // a fresh install starts it with no arguments; either way the installer's
                        // own application then shuts down.
                        Process.Start(Shell.InstalledExe, update ? "--background --updated" : "");
                        app.Shutdown();
                    };
                    if (update)
                    {
                        // The 1.2 s pause leaves the finished state visible; the continuation may
                        // run off the UI thread, so launch, which calls app.Shutdown, is
                        // marshalled back through the dispatcher.
                        await Task.Delay(1200).ContinueWith(_ => s.w.Dispatcher.Invoke(launch));
                    }
                    else
                    {
                        // A fresh install waits for the user to press DoneBtn before launching.
                        Ui.Show(Ui.Find<StackPanel>(s.w, "DonePanel"), true);
                        Ui.Find<Button>(s.w, "DoneBtn").Click += (o, e) => launch();
                    }
                }
                catch (Exception ex)
                {
                    // After a failure the window stays open; closing it raises Closed, which shuts
                    // the application down so app.Run returns with exit set to 1.
                    Log.Write("Installation fehlgeschlagen: " + ex);
                    s.Text("Das hat nicht geklappt", ex.Message);
                    Ui.Show(Ui.Find<Button>(s.w, "CloseBtn"), true);
                    exit = 1;
                }
            };
            // Closing the window at any stage ends app.Run.
            s.w.Closed += (o, e) => app.Shutdown();

            // An async void local function, so it can serve as a Click handler; install catches
            // its own exceptions, so none escape from here.
            async void StartInstall(object o, RoutedEventArgs e)
            {
                s.ShowProgress(3);
                await install();
            }

            Ui.Find<Button>(s.w, "InstallBtn").Click += StartInstall;
            s.w.Show();

            // Im Hintergrund-Fall ist der Fortschritt von Anfang an im Bild.
            if (update)
            {
                s.ShowProgress(3);
                // No click is needed for an update: BeginInvoke queues install, and it runs once
                // app.Run starts pumping the dispatcher.
                s.w.Dispatcher.BeginInvoke((Action)(async () => await install()));
            }

            app.Run();
            return exit;
        }

        // Das Einrichten des Cloud-Ordners: anlegen, im Explorer einhängen,
        // mit der Cloud verbinden.
        public static void RunFolder(Config cfg, Action applyShell, Action startEngine, Action whenDone)
        {
            // No Application is created here, and Step reads Application.Current.Resources, so an
            // application must already be running when this is called.
            var s = new SetupWindow(Mode.Folder);
            s.ShowProgress(3);
            s.w.Show();
            s.w.Dispatcher.BeginInvoke((Action)(async () =>
            {
                try
                {
                    // TrimEnd removes a trailing backslash because GetFileName returns an empty
                    // string for a path ending in one; "D:\PrimeCloud\" gives "PrimeCloud".
                    // CreateDirectory runs on a pool thread.
                    await s.Step("Ordner „" + System.IO.Path.GetFileName(cfg.SyncFolder.TrimEnd('\\')) + "“ anlegen",
                                 () => System.IO.Directory.CreateDirectory(cfg.SyncFolder));
                    // applyShell and startEngine are passed as uiWork, so they run on the UI
                    // thread after their row has appeared.
                    await s.Step(cfg.ExplorerEntry ? "Im Explorer einhängen" : "Einstellungen übernehmen", null, applyShell);
                    await s.Step("Mit der Cloud verbinden", null, startEngine);
                    s.Finish("Alles bereit!", "Leg Dateien in deinen PrimeCloud-Ordner – sie erscheinen überall.");
                    // The 1.5 s pause keeps "Alles bereit!" on screen before the window closes.
                    await Task.Delay(1500);
                }
                catch (Exception ex)
                {
                    Log.Write("Ordner-Einrichtung: " + ex);
                    s.Text("Das hat nicht geklappt", ex.Message);
                    Ui.Show(Ui.Find<Button>(s.w, "CloseBtn"), true);
                    return;
                }
                // Only reached on success; a failure returns earlier, so whenDone never runs and
                // the window stays open with its error.
                s.w.Close();
                whenDone();
            }));
        }

        /// <summary>
        /// Swaps the welcome panel for the progress panel and hides the close button.
        /// </summary>
        private void ShowProgress(int count)
        {
            total = count;
            Ui.Show(Ui.Find<StackPanel>(w, "WelcomePanel"), false);
            Ui.Show(Ui.Find<StackPanel>(w, "ProgressPanel"), true);
            Ui.Show(Ui.Find<Button>(w, "CloseBtn"), false);
            if (mode == Mode.Install) Text("PrimeCloud wird installiert", "Das dauert nur einen Moment.");
            PlayWorking();
        }

        // Ein Schritt: dreht sich, läuft optional auf einem Hintergrund-Thread
        // (die Datei-Kopie blockiert sonst die Animation), bekommt dann einen
        // Haken und der Balken rückt weiter.
        private async Task Step(string label, Action work, Action uiWork = null)
        {
            // The icon begins as a glyph from the Icons font resource with a rotation transform;
            // after the work it is replaced by a second glyph.
            var icon = new TextBlock
            {
                Text = "\uE895", FontFamily = (FontFamily)Application.Current.Resources["Icons"],
                FontSize = 14, Foreground = Ui.Brush("Accent2"),
                VerticalAlignment = VerticalAlignment.Center,
                RenderTransformOrigin = new Point(.5, .5), RenderTransform = new RotateTransform()
            };
            var text = new TextBlock { Text = label, FontSize = 14, Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 6), Opacity = 0 };
            row.Children.Add(icon); row.Children.Add(text);
            steps.Children.Add(row);
            row.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(250)));
            icon.RenderTransform.BeginAnimation(RotateTransform.AngleProperty,
                new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1)) { RepeatBehavior = RepeatBehavior.Forever });

            // Each step lasts at least 550 ms: if the work takes 200 ms, the step waits another
            // 350 ms; if it takes 800 ms, left is negative and there is no wait.
            var start = DateTime.Now;
            // An exception from work or uiWork propagates through the await to the caller's catch,
            // leaving this row with its spinning icon and the bar unchanged.
            if (work != null) await Task.Run(work);
            if (uiWork != null) uiWork();

            int left = 550 - (int)(DateTime.Now - start).TotalMilliseconds;
            if (left > 0) await Task.Delay(left);   // schneller Schritt trotzdem lesbar

            // Passing null removes the endless rotation, so the icon stops turning.
            icon.RenderTransform.BeginAnimation(RotateTransform.AngleProperty, null);
            icon.Text = "\uE73E";
            icon.Foreground = Ui.Brush("Green");
            text.Foreground = Ui.Brush("Fg2");

            done++;
            // The animation starts from the bar's current value, so it continues from where the
            // previous step's animation left off.
            bar.BeginAnimation(ProgressBar.ValueProperty,
                new DoubleAnimation(bar.Value, (double)done / total, TimeSpan.FromMilliseconds(300))
                { EasingFunction = new CubicEase() });
        }

        /// <summary>
        /// Changes only the texts and the header animation; the bar has already reached its final
        /// value from the last Step.
        /// </summary>
        private void Finish(string title, string sub)
        {
            Text(title, sub);
            PlayDone();
        }

        // --- Animation: Auftritt. Der Ordner wächst mit Tiefe heran, die Wolke blendet darüber ein.
        // Das Positionsbild steckt im XAML (RenderTransform auf den SVG-Formen),
        // hier startet es nur und gibt der Wolke ein sanftes Schweben danach.
        private static DoubleAnimation Anim(double from, double to, int ms, int delay = 0, IEasingFunction ease = null)
        {
            // BeginTime delays the start, and a null ease gives linear motion.
            var a = new DoubleAnimation(from, to, TimeSpan.FromMilliseconds(ms));
            a.BeginTime = TimeSpan.FromMilliseconds(delay);
            a.EasingFunction = ease;
            return a;
        }

        private void PlayIntro()
        {
            var back = new BackEase { Amplitude = .5, EasingMode = EasingMode.EaseOut };
            // Folder starts at once and FolderFront follows 120 ms later, both growing from 30% to
            // full size with a slight overshoot.
            foreach (var name in new[] { "Folder", "FolderFront" })
            {
                var p = Ui.Find<Path>(w, name);
                p.BeginAnimation(UIElement.OpacityProperty, Anim(0, 1, 250, name == "Folder" ? 0 : 120));
                // The casts rely on the XAML giving these shapes a ScaleTransform, and the cloud
                // below a TranslateTransform; any other transform throws InvalidCastException.
                var st = (ScaleTransform)p.RenderTransform;
                st.BeginAnimation(ScaleTransform.ScaleXProperty, Anim(.3, 1, 600, name == "Folder" ? 0 : 120, back));
                st.BeginAnimation(ScaleTransform.ScaleYProperty, Anim(.3, 1, 600, name == "Folder" ? 0 : 120, back));
            }

            var cloud = Ui.Find<Path>(w, "Cloud");
            // The cloud fades in after 350 ms and floats between -4 and +4 pixels every 1.6 s,
            // indefinitely.
            cloud.BeginAnimation(UIElement.OpacityProperty, Anim(0, 1, 400, 350));
            ((TranslateTransform)cloud.RenderTransform).BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(-4, 4, TimeSpan.FromSeconds(1.6))
                { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase() });

            var halo = (ScaleTransform)Ui.Find<Ellipse>(w, "Halo").RenderTransform;
            // One animation drives both axes, so the halo keeps its proportions while it pulses
            // between 90% and 108%.
            var pulse = new DoubleAnimation(.9, 1.08, TimeSpan.FromSeconds(1.8))
            { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase() };
            halo.BeginAnimation(ScaleTransform.ScaleXProperty, pulse);
            halo.BeginAnimation(ScaleTransform.ScaleYProperty, pulse);
        }

        // --- Animation: Installation. Die Pfeile drehen sich.
        private void PlayWorking()
        {
            var a = Ui.Find<TextBlock>(w, "Arrows");
            // The fade starts from the current opacity, so the arrows do not jump if they are
            // already partly visible.
            a.BeginAnimation(UIElement.OpacityProperty, Anim(a.Opacity, 1, 250));
            ((RotateTransform)a.RenderTransform).BeginAnimation(RotateTransform.AngleProperty,
                new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1.2)) { RepeatBehavior = RepeatBehavior.Forever });
        }

        // --- Animation: fertig. Die Pfeile blenden aus und der Haken
        // springt mit Federwirkung rein.
        private void PlayDone()
        {
            var arrows = Ui.Find<TextBlock>(w, "Arrows");
            // The arrows fade out over 200 ms, while their rotation keeps running underneath.
            arrows.BeginAnimation(UIElement.OpacityProperty, Anim(1, 0, 200));

            var check = Ui.Find<TextBlock>(w, "Check");
            check.BeginAnimation(UIElement.OpacityProperty, Anim(0, 1, 200, 150));
            var st = (ScaleTransform)check.RenderTransform;
            // One scale animation for both axes; the check pops from 20% to full size 150 ms in,
            // as the arrows finish fading.
            var pop = Anim(.2, 1, 450, 150, new BackEase { Amplitude = .6, EasingMode = EasingMode.EaseOut });
            st.BeginAnimation(ScaleTransform.ScaleXProperty, pop);
            st.BeginAnimation(ScaleTransform.ScaleYProperty, pop);
        }
    }
}
