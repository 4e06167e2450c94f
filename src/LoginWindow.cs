/*
 * Runs the client's sign-in window: one XAML window whose panels are swapped to show login,
 * registration, a confirmation notice, a two-factor step and a first-run folder setup. Each server
 * call builds an ApiClient against the address derived from the server box. A successful login,
 * either directly or after the second factor, goes through CompleteLogin, which writes the account
 * and token into the shared Config and saves it. If no usable sync folder exists, the folder panel
 * appears and FinishSetup stores the choice. Done then closes the window and calls onDone; closing
 * the window any other way shuts the application down.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Forms = System.Windows.Forms;

namespace PelveLia {
    // Anmelden, Registrieren und der Einrichtungs-Assistent – alles in einem Fenster.
    internal class LoginWindow {
        /// <summary>
        /// The loaded window; every control field below is looked up from it by name in the
        /// constructor.
        /// </summary>
        private readonly Window w;
        private readonly Config cfg;
        /// <summary>
        /// Called once setup has finished, after the window has been closed.
        /// </summary>
        private readonly Action onDone;
        /// <summary>
        /// Set only by Done, so the Closed handler can tell a successful finish from the user
        /// closing the window.
        /// </summary>
        private bool finished;

        /// <summary>
        /// Panel makes exactly one of the first four panels visible; serverPanel is toggled on its
        /// own by the server link and is not affected.
        /// </summary>
        private readonly StackPanel loginPanel, registerPanel, donePanel, folderPanel, serverPanel;
        private readonly TextBox loginEmail, regName, regEmail, serverBox;
        private readonly PasswordBox loginPassword, regPassword, regPassword2;
        private readonly TextBlock loginError, regError, doneText, folderPath, welcomeTitle;
        private readonly Button loginBtn, regBtn, resendBtn, serverLink;
        private readonly CheckBox swExplorer, swAutostart;

        // Wird ein zweiter Faktor (2FA) verlangt, laeuft die Anmeldung zweistufig:
        // challenge ist die Zwischenanmeldung, recoveryMode sagt,
        // ob statt des TOTP-Codes ein Notfall-Code eingegeben wird.
        private string challenge;
        private bool recoveryMode;

        public LoginWindow(Config cfg, Action onDone) {
            this.cfg = cfg;
            this.onDone = onDone;
            w = Ui.LoadWindow("LoginWindow.xaml");
            Ui.Find<ImageBrush>(w, "Wordmark").ImageSource = Ui.Image("icon-180.png");
            Ui.Draggable(w, Ui.Find<Border>(w, "DragArea"));

            loginPanel = Ui.Find<StackPanel>(w, "LoginPanel");
            registerPanel = Ui.Find<StackPanel>(w, "RegisterPanel");
            donePanel = Ui.Find<StackPanel>(w, "DonePanel");
            folderPanel = Ui.Find<StackPanel>(w, "FolderPanel");
            serverPanel = Ui.Find<StackPanel>(w, "ServerPanel");
            loginEmail = Ui.Find<TextBox>(w, "LoginEmail");
            regName = Ui.Find<TextBox>(w, "RegName");
            regEmail = Ui.Find<TextBox>(w, "RegEmail");
            serverBox = Ui.Find<TextBox>(w, "ServerBox");
            loginPassword = Ui.Find<PasswordBox>(w, "LoginPassword");
            regPassword = Ui.Find<PasswordBox>(w, "RegPassword");
            regPassword2 = Ui.Find<PasswordBox>(w, "RegPassword2");
            loginError = Ui.Find<TextBlock>(w, "LoginError");
            regError = Ui.Find<TextBlock>(w, "RegError");
            doneText = Ui.Find<TextBlock>(w, "DoneText");
            folderPath = Ui.Find<TextBlock>(w, "FolderPath");
            welcomeTitle = Ui.Find<TextBlock>(w, "WelcomeTitle");
            loginBtn = Ui.Find<Button>(w, "LoginBtn");
            regBtn = Ui.Find<Button>(w, "RegBtn");
            resendBtn = Ui.Find<Button>(w, "ResendBtn");
            serverLink = Ui.Find<Button>(w, "ServerLink");
            swExplorer = Ui.Find<CheckBox>(w, "SwExplorer");
            swAutostart = Ui.Find<CheckBox>(w, "SwAutostart");

            // A null email becomes an empty string, and Show relies on that to decide which field
            // gets focus.
            loginEmail.Text = cfg.Email ?? "";
            serverBox.Text = cfg.Server;
            // Called once before the TextChanged handler is attached, so the link already shows
            // the stored server.
            UpdateServerLink();

            serverBox.TextChanged += (s, e) => UpdateServerLink();
            // Shows the server panel when it is not Visible and hides it otherwise.
            serverLink.Click += (s, e) => Ui.Show(serverPanel, serverPanel.Visibility != Visibility.Visible);
            Ui.Find<Button>(w, "CloseBtn").Click += (s, e) => w.Close();
            Ui.Find<Button>(w, "ToRegister").Click += (s, e) => Panel(registerPanel);
            Ui.Find<Button>(w, "ToLogin").Click += (s, e) => Panel(loginPanel);
            Ui.Find<Button>(w, "DoneBtn").Click += (s, e) => Panel(loginPanel);
            Ui.Find<Button>(w, "ForgotLink").Click += (s, e) => Shell.OpenUrl(Server + "/forgot");

            Ui.Find<Button>(w, "FolderChange").Click += (s, e) => ChooseFolder();
            Ui.Find<Button>(w, "FolderBtn").Click += (s, e) => FinishSetup();

            loginBtn.Click += async (s, e) => await DoLogin();
            regBtn.Click += async (s, e) => await DoRegister();
            resendBtn.Click += async (s, e) => await DoResend();
            SetupTwoFactorHandlers();

            // Closing without finished set, for example through CloseBtn, ends the whole
            // application.
            w.Closed += (s, e) => { if (!finished) Application.Current.Shutdown(); };
        }

        // sessionExpired: das Fenster erscheint ungefragt, damit man nicht dauerhaft draussen steht.
        public void Show(bool sessionExpired) {
            // The notice is set before the window appears, so it is visible right away.
            if (sessionExpired) Error(loginError, "Deine Sitzung ist abgelaufen. Bitte melde dich erneut an.");
            w.Show();
            w.Activate();
            (string.IsNullOrEmpty(loginEmail.Text) ? (Control)loginEmail : loginPassword).Focus();
        }

        // Die Adresse, gegen die angemeldet wird: ohne Eingabe der Haupt-Cloud, sonst
        // https://anfuegen, falls noetig.
        private string Server {
            get {
                string s = serverBox.Text.Trim().TrimEnd('/');
                // Empty input falls back to Config.DefaultServer, which then passes through the
                // same scheme check.
                if (s.Length == 0) s = Config.DefaultServer;
                if (!s.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                    && !s.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) s = "https://" + s;
                return s;
            }
        }

        // Die Adresse unter der Anmeldung zeigt den aktuell zusammengesetzten Server.
        private void UpdateServerLink() {
            Uri u;
            // Authority is the host plus any non-default port, which keeps the label short; if no
            // absolute URI can be built, the raw string is shown.
            serverLink.Content = "Server: " + (Uri.TryCreate(Server, UriKind.Absolute, out u) ? u.Authority : Server);
        }

        private void Panel(StackPanel p) {
            // The two-factor panel is not in this list, so callers hide it themselves first. Both
            // error lines are hidden so old messages do not carry over.
            foreach (StackPanel each in new[] { loginPanel, registerPanel, donePanel, folderPanel }) Ui.Show(each, each == p);
            Ui.Show(loginError, false);
            Ui.Show(regError, false);
            if (p == registerPanel) regName.Focus();
            if (p == loginPanel) loginEmail.Focus();
        }

        /// <summary>
        /// Also used for neutral notices, such as the reply after resending the verification mail.
        /// </summary>
        private static void Error(TextBlock tb, string msg) { tb.Text = msg; Ui.Show(tb, true); }

        private async Task DoLogin() {
            // Each attempt starts with the error line and the resend button hidden.
            Ui.Show(loginError, false);
            Ui.Show(resendBtn, false);
            string email = loginEmail.Text.Trim();
            // Only empty input is checked here; the password is not trimmed.
            if (email.Length == 0 || loginPassword.Password.Length == 0) {
                Error(loginError, "Bitte E-Mail und Passwort eingeben.");
                return;
            }
            // Disabled while the request runs so it cannot be sent twice. The finally block
            // restores it on every path, including the early return for 2FA.
            loginBtn.IsEnabled = false;
            loginBtn.Content = "Wird angemeldet …";
            try {
                var api = new ApiClient(Server);
                // The machine name is passed as the third argument of the login request.
                var r = await api.Login(email, loginPassword.Password, Environment.MachineName);
                // No token yet in this case: the challenge is kept for SecondFactor and the
                // password is cleared.
                if (r.Bool("need_2fa")) {
                    // Der Server verlangt einen zweiten Faktor – jetzt den Code abfragen.
                    challenge = r.Str("challenge");
                    loginPassword.Clear();
                    ShowTwoFactor();
                    return;
                }
                CompleteLogin(r);
            } catch (ApiException ex) {
                Error(loginError, ex.Message);
                // Only the error code email_unverified brings up the resend button.
                if (ex.Code == "email_unverified") Ui.Show(resendBtn, true);
            } catch (Exception ex) {
                Error(loginError, ex.Message);
            } finally {
                loginBtn.IsEnabled = true;
                loginBtn.Content = "Anmelden";
            }
        }

        // Zweiter Schritt der Anmeldung: den Code aus der Authenticator-App (oder einen
        // Notfall-Code) gegen die noch laufende Zwischenanmeldung tauschen.
        private void ShowTwoFactor() {
            // Hides the same four panels as Panel does, then shows the two-factor panel with an
            // empty code box.
            foreach (StackPanel each in new[] { loginPanel, registerPanel, donePanel, folderPanel }) Ui.Show(each, false);
            Ui.Show(Ui.Find<StackPanel>(w, "TwoFaPanel"), true);
            Ui.Show(Ui.Find<TextBlock>(w, "TwoFaError"), false);
            TextBox code = Ui.Find<TextBox>(w, "TwoFaCode");
            code.Text = "";
            code.Focus();
        }

        // Verdrahtung der 2FA-Ansicht (im Konstruktor aufgerufen, damit code, btn und
        // err von den async Void-Handlern gefangen werden koennen).
        private void SetupTwoFactorHandlers() {
            // Looked up once here; the lambdas below capture these controls.
            TextBox code = Ui.Find<TextBox>(w, "TwoFaCode");
            Button btn = Ui.Find<Button>(w, "TwoFaBtn");
            TextBlock err = Ui.Find<TextBlock>(w, "TwoFaError");
            Ui.Find<Button>(w, "TwoFaToggle").Click += (s, e) => {
                // The toggle only changes the label and button text and clears the box; the
                // confirm handler sends whatever is typed either way.
                recoveryMode = !recoveryMode;
                Ui.Find<TextBlock>(w, "TwoFaLabel").Text = recoveryMode ? "Notfall-Code (XXXX-XXXX)" : "Code aus deiner Authenticator-App";
                ((Button)s).Content = recoveryMode ? "Doch die App verwenden" : "Notfall-Code verwenden";
                code.Text = "";
                code.Focus();
            };
            Ui.Find<Button>(w, "TwoFaBack").Click += (s, e) => {
                Ui.Show(Ui.Find<StackPanel>(w, "TwoFaPanel"), false);
                Panel(loginPanel);
            };
            // Enter raises the button's Click event, so keyboard submission runs the same handler,
            // including disabling the button.
            code.KeyDown += (s, e) => { if (e.Key == Key.Return) btn.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent)); };
            btn.Click += async (s, e) => {
                Ui.Show(err, false);
                btn.IsEnabled = false;
                try {
                    var api = new ApiClient(Server);
                    // Pairs the challenge stored by DoLogin with the trimmed code.
                    var r = await api.SecondFactor(challenge, code.Text.Trim());
                    // The panel is hidden before CompleteLogin, which then shows the folder step
                    // or closes the window.
                    Ui.Show(Ui.Find<StackPanel>(w, "TwoFaPanel"), false);
                    CompleteLogin(r);
                } catch (ApiException ex) {
                    Error(err, ex.Message);
                    // Other errors leave the user on the code panel to try again; only an expired
                    // challenge sends them back to the login panel.
                    if (ex.Code == "challenge_expired") {
                        // Zwischenanmeldung verfallen – zurueck zum Anmelden mit Hinweis.
                        Ui.Show(Ui.Find<StackPanel>(w, "TwoFaPanel"), false);
                        Panel(loginPanel);
                        // Must come after Panel, because Panel hides loginError.
                        Error(loginError, ex.Message);
                    }
                } finally {
                    // Re-enabled on every outcome, even when a successful login has already closed
                    // the window.
                    btn.IsEnabled = true;
                }
            };
        }

        // Anmeldung abschliessen: Zugangsdaten speichern und zum Ordner-Schritt.
        private void CompleteLogin(JObj r) {
            JObj user = r.Obj("user");
            // A UserId of 0 means no account is stored yet. With a different id, the old account's
            // sync state is removed and the folder is cleared, so the setup asks again.
            if (cfg.UserId != 0 && cfg.UserId != user.Long("id")) {
                // Anderes Konto: den Ordner des alten Kontos nicht uebertragen.
                SyncEngine.RemoveState(cfg.UserId);
                cfg.SyncFolder = null;
            }
            // Stores the normalized address, with its scheme and without a trailing slash.
            cfg.Server = Server;
            cfg.Email = user.Str("email");
            cfg.UserName = user.Str("name");
            cfg.UserId = user.Long("id");
            // The token goes through SetToken, and Save then persists all the fields set here.
            cfg.SetToken(r.Str("token"));
            cfg.Save();
            loginPassword.Clear();

            // The folder step runs when no folder is set or the stored one no longer exists on
            // disk; otherwise login finishes immediately.
            if (string.IsNullOrEmpty(cfg.SyncFolder) || !Directory.Exists(cfg.SyncFolder)) {
                welcomeTitle.Text = "Hallo, " + cfg.UserName + "!";
                // Without a stored folder, the suggestion is a fixed subfolder of the user
                // profile; a missing stored folder is offered again.
                folderPath.Text = string.IsNullOrEmpty(cfg.SyncFolder)
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PrimeCloud") : cfg.SyncFolder;
                swExplorer.IsChecked = cfg.ExplorerEntry;
                swAutostart.IsChecked = cfg.Autostart;
                Panel(folderPanel);
            } else {
                Done();
            }
        }

        private async Task DoResend() {
            try {
                var api = new ApiClient(Server);
                // Uses the address from the login email box; on success the server's message is
                // shown in the login line and the button is hidden.
                var r = await api.ResendVerification(loginEmail.Text.Trim());
                Ui.Show(resendBtn, false);
                Error(loginError, r.Str("message"));
            } catch (ApiException ex) {
                Error(loginError, ex.Message);
            }
        }

        private async Task DoRegister() {
            Ui.Show(regError, false);
            string name = regName.Text.Trim();
            string email = regEmail.Text.Trim();
            // The checks run in order, and the first failure stops the method: a trimmed name of
            // at least 2 characters, an email containing "@", a password of at least 10
            // characters, and an exact match between both password boxes.
            if (name.Length < 2) { Error(regError, "Bitte gib deinen Namen an."); return; }
            if (!email.Contains("@")) { Error(regError, "Bitte gib eine gültige E-Mail-Adresse an."); return; }
            if (regPassword.Password.Length < 10) { Error(regError, "Das Passwort muss mindestens 10 Zeichen lang sein."); return; }
            if (regPassword.Password != regPassword2.Password) { Error(regError, "Die Passwörter stimmen nicht überein."); return; }
            regBtn.IsEnabled = false;
            regBtn.Content = "Wird erstellt …";
            try {
                var api = new ApiClient(Server);
                // The result is not read. On success both password boxes are cleared, the login
                // email is prefilled and the notice panel is shown; DoneBtn leads back to login.
                await api.Register(name, email, regPassword.Password);
                regPassword.Clear();
                regPassword2.Clear();
                loginEmail.Text = email;
                doneText.Text = "Wir haben eine E-Mail an " + email + " geschickt. Klicke auf den Link darin, danach kannst du dich hier anmelden.";
                Panel(donePanel);
            } catch (ApiException ex) {
                Error(regError, ex.Message);
            } finally {
                regBtn.IsEnabled = true;
                regBtn.Content = "Konto erstellen";
            }
        }

        private void ChooseFolder() {
            // The using block disposes the dialog after it is shown.
            using (var dlg = new Forms.FolderBrowserDialog()) {
                dlg.Description = "Wähle den Ordner, in dem deine Cloud-Dateien liegen sollen. Am besten einen neuen, leeren Ordner.";
                dlg.ShowNewFolderButton = true;
                if (dlg.ShowDialog() == Forms.DialogResult.OK) {
                    // Choosing "D:\" makes GetPathRoot equal the path, so the fixed subfolder name
                    // is appended. The profile comparison ignores a trailing backslash and letter
                    // case. On Cancel the previous suggestion stays.
                    string chosen = dlg.SelectedPath;
                    // Niemals der Profil- oder ein Laufwerks-Root – immer als Unterordner anlegen.
                    if (Path.GetPathRoot(chosen) == chosen
                        || string.Equals(chosen.TrimEnd('\\'), Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), StringComparison.OrdinalIgnoreCase))
                        chosen = Path.Combine(chosen, "PrimeCloud");
                    // Only shown on screen; nothing is saved until FinishSetup.
                    folderPath.Text = chosen;
                }
            }
        }

        private void FinishSetup() {
            try {
                // Created before the config is changed, so a path that cannot be created is never
                // saved. Any exception shows a message and leaves the folder panel open.
                Directory.CreateDirectory(folderPath.Text);
                cfg.SyncFolder = folderPath.Text;
                cfg.ExplorerEntry = swExplorer.IsChecked == true;
                cfg.Autostart = swAutostart.IsChecked == true;
                // Paused is reset, so syncing is not left paused after setup.
                cfg.Paused = false;
                cfg.Save();
                Done();
            } catch (Exception ex) {
                Ui.Info("Ordner nicht möglich", ex.Message);
            }
        }

        private void Done() {
            // Set before Close, so the Closed handler does not shut the application down; onDone
            // runs only after the window has closed.
            finished = true;
            w.Close();
            onDone();
        }
    }
}
