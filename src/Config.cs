/*
 * Holds the user settings and the session token, stored as config.json in a per-user data folder.
 * Load never throws and falls back to defaults. The token is kept only as DPAPI ciphertext bound
 * to the current Windows user and encoded in base64.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace PelveLia
{
    /// Einstellungen und Anmeldung. Das Passwort wird nie gespeichert – nur das Sitzungs-Token,
    /// und das verschlüsselt mit DPAPI (gebunden an dieses Windows-Konto).
    sealed class Config
    {
        public const string DefaultServer = "https://cloud.example";

        public string Server { get; set; }
        public string Email { get; set; }
        public string UserName { get; set; }
        public long UserId { get; set; }
        public string TokenProtected { get; set; }               // base64 DPAPI
        public string SyncFolder { get; set; }
        public bool Paused { get; set; }
        public bool Autostart { get; set; }
        public bool ExplorerEntry { get; set; }

        /// <summary>
        /// The serializer builds objects through this constructor and then sets only the keys
        /// present, so keys missing from the file keep these defaults.
        /// </summary>
        public Config()
        {
            Server = DefaultServer;
            Autostart = true;
            ExplorerEntry = true;
        }

        public static string AppDataDir
        {
            get
            {
                // An environment variable can move the data folder; the getter creates the folder
                // on every access.
                string dir = Environment.GetEnvironmentVariable("PAC_APPDATA");
                if (string.IsNullOrEmpty(dir))
                    dir = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZenvoFen Cloud");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        static string FilePath { get { return Path.Combine(AppDataDir, "config.json"); } }

        public static Config Load()
        {
            try
            {
                // A file that deserializes to null, or fails to parse, yields the defaults
                // (failures are also logged).
                if (File.Exists(FilePath))
                    return Json.Read<Config>(File.ReadAllText(FilePath, Encoding.UTF8)) ?? new Config();
            }
            catch (Exception e) { Log.Write("Config laden fehlgeschlagen: " + e.Message); }
            return new Config();
        }

        public void Save()
        {
            // Written via a temporary file, so an interrupted save leaves the old file intact.
            Util.WriteAtomic(FilePath, Encoding.UTF8.GetBytes(Json.Write(this)));
        }

        /// <summary>
        /// Protect and Unprotect must use the same entropy bytes; changing them makes stored tokens
        /// unreadable.
        /// </summary>
        static readonly byte[] Entropy = Encoding.UTF8.GetBytes("ZenvoFen Cloud token v1");

        public string GetToken()
        {
            if (string.IsNullOrEmpty(TokenProtected)) return null;
            try
            {
                // Fails for another Windows account or corrupt data; the catch then returns null,
                // which counts as logged out.
                var plain = ProtectedData.Unprotect(Convert.FromBase64String(TokenProtected), Entropy,
                    DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(plain);
            }
            catch { return null; }
        }

        public void SetToken(string token)
        {
            // null clears the stored token.
            TokenProtected = token == null ? null : Convert.ToBase64String(
                ProtectedData.Protect(Encoding.UTF8.GetBytes(token), Entropy, DataProtectionScope.CurrentUser));
        }

        public bool IsLoggedIn { get { return GetToken() != null && !string.IsNullOrEmpty(SyncFolder); } }
    }
}
