// Stand-in for the PrimeCloud server (not the real one): a small HTTP server on the loopback
// interface that answers exactly the calls the PrimeCloud client makes. In memory, one lock.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using OtpNet;

namespace CloudStub
{
    public sealed class CloudServer : IDisposable
    {
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        readonly object gate = new object();
        readonly HttpListener listener = new HttpListener();
        readonly Dictionary<string, Account> accounts = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, Account> tokens = new Dictionary<string, Account>();
        readonly Dictionary<string, Tuple<Account, DateTime>> challenges = new Dictionary<string, Tuple<Account, DateTime>>();
        readonly Dictionary<string, Account> verifyTokens = new Dictionary<string, Account>();
        Thread loop;
        long nextId = 1;
        string lastVerificationLink;

        public CloudServer(int port = 0)
        {
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            Url = "http://127.0.0.1:" + port;
            listener.Prefixes.Add(Url + "/");
        }

        public string Url { get; private set; }
        public TimeSpan ChallengeLifetime { get; set; } = TimeSpan.FromMinutes(5);
        public int PageSize { get; set; } = 500;
        public string ReleasesDir { get; set; }
        public string LastVerificationLink { get { lock (gate) return lastVerificationLink; } }

        public Account AddAccount(string email, string password, string name, string totpSecret = null,
            long quota = 10L * 1024 * 1024 * 1024, string plan = null, DateTime? planUntil = null)
        {
            lock (gate)
            {
                if (accounts.ContainsKey(email)) throw new ArgumentException("Konto gibt es schon: " + email);
                var acc = new Account
                {
                    Id = nextId++, Email = email, Password = password, Name = name, TotpSecret = totpSecret,
                    QuotaBytes = quota, Plan = plan, PlanUntil = planUntil, Verified = true
                };
                if (totpSecret != null) acc.RecoveryCodes = Store.RecoveryCodes();
                accounts[email] = acc;
                return acc;
            }
        }

        public void Start()
        {
            listener.Start();
            loop = new Thread(Accept) { IsBackground = true, Name = "CloudStub" };
            loop.Start();
        }

        public void Dispose()
        {
            if (!listener.IsListening) return;
            listener.Stop();
            listener.Close();
            if (loop != null) loop.Join(2000);
        }

        void Accept()
        {
            while (true)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); }
                catch (Exception) { if (!listener.IsListening) return; continue; }
                ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
            }
        }

        // ------------------------------------------------------------------ Transport

        void Handle(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            try
            {
                byte[] body;   // always read whole, so an early error still reaches the client
                using (var ms = new MemoryStream())
                {
                    req.InputStream.CopyTo(ms);
                    body = ms.ToArray();
                }
                string raw = req.RawUrl ?? "/";
                int qm = raw.IndexOf('?');
                string path = qm < 0 ? raw : raw.Substring(0, qm);
                var query = ParseQuery(qm < 0 ? "" : raw.Substring(qm + 1));
                Route(ctx, req.HttpMethod, path, query, body);
            }
            catch (ApiError e)
            {
                var o = new Dictionary<string, object> { { "error", e.Code }, { "message", e.Message } };
                if (e.Extra != null) foreach (var kv in e.Extra) o[kv.Key] = kv.Value;
                Reply(ctx, e.Status, o);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Fehler bei " + req.HttpMethod + " " + req.RawUrl + ": " + e);
                Reply(ctx, 500, new { error = "server_error", message = "Auf dem Server ist ein Fehler aufgetreten." });
            }
        }

        static Dictionary<string, string> ParseQuery(string q)
        {
            var d = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (string part in q.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = part.IndexOf('=');
                string k = eq < 0 ? part : part.Substring(0, eq), v = eq < 0 ? "" : part.Substring(eq + 1);
                d[Uri.UnescapeDataString(k.Replace('+', ' '))] = Uri.UnescapeDataString(v.Replace('+', ' '));
            }
            return d;
        }

        static void Reply(HttpListenerContext ctx, int status, object o)
        {
            Send(ctx, status, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(Json.Serialize(o)));
        }

        static void Send(HttpListenerContext ctx, int status, string contentType, byte[] data)
        {
            try
            {
                var resp = ctx.Response;
                resp.StatusCode = status;
                resp.ContentType = contentType;
                resp.ContentLength64 = data.Length;
                resp.OutputStream.Write(data, 0, data.Length);
                resp.Close();
            }
            catch (Exception) { }   // the client went away
        }

        static ApiError NotFound(string message = "Nicht gefunden.") { return new ApiError(404, "not_found", message); }

        void Route(HttpListenerContext ctx, string method, string path, Dictionary<string, string> q, byte[] body)
        {
            Dictionary<string, object> js = null;   // JSON body, parsed only where one is expected
            Func<string, string> s = k =>
            {
                if (js == null)
                {
                    try { js = body.Length == 0 ? null : Json.DeserializeObject(Encoding.UTF8.GetString(body)) as Dictionary<string, object>; }
                    catch (Exception) { throw new ApiError(400, "bad_request", "Die Anfrage ist ungültig."); }
                    js = js ?? new Dictionary<string, object>();
                }
                object v;
                return js.TryGetValue(k, out v) && v != null ? Convert.ToString(v, CultureInfo.InvariantCulture) : "";
            };
            Func<string, string> qs = k => { string v; return q.TryGetValue(k, out v) ? v : ""; };

            string route = method + " " + path;
            switch (route)
            {
                case "POST /api/login": Reply(ctx, 200, Login(s("email"), s("password"))); return;
                case "POST /api/login/2fa": Reply(ctx, 200, SecondFactor(s("challenge"), s("code"))); return;
                case "POST /api/register": Reply(ctx, 201, Register(s("name"), s("email"), s("password"))); return;
                case "GET /verify": Verify(ctx, qs("token")); return;
                case "POST /api/verify/resend": Reply(ctx, 200, Resend(s("email"))); return;
                case "GET /api/client/latest": Reply(ctx, 200, Latest()); return;
            }
            if (method == "GET" && path.StartsWith("/releases/", StringComparison.Ordinal))
            {
                ReleaseFile(ctx, Uri.UnescapeDataString(path.Substring("/releases/".Length)));
                return;
            }
            string[] authed = { "POST /api/logout", "POST /api/shares", "GET /api/cursor", "GET /api/changes",
                "GET /api/files/content", "PUT /api/files/content", "POST /api/mkdir", "DELETE /api/files", "DELETE /api/dirs" };
            if (!authed.Contains(route)) throw NotFound();

            object result;
            byte[] content = null;
            lock (gate)
            {
                string auth = ctx.Request.Headers["Authorization"] ?? "";
                string token = auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? auth.Substring(7).Trim() : "";
                Account acc;
                if (!tokens.TryGetValue(token, out acc))
                    throw new ApiError(401, "unauthorized", "Bitte melde dich erneut an.");

                switch (route)
                {
                    case "POST /api/logout": tokens.Remove(token); result = new { }; break;
                    case "POST /api/shares": result = Share(acc, s("path")); break;
                    case "GET /api/cursor": result = Cursor(acc); break;
                    case "GET /api/changes": result = Changes(acc, Num(qs("cursor"), "cursor")); break;
                    case "PUT /api/files/content": result = Upload(acc, q, body); break;
                    case "POST /api/mkdir": result = Mkdir(acc, s("path")); break;
                    case "DELETE /api/files": result = DeleteFile(acc, qs("path"), Num(qs("rev"), "rev")); break;
                    case "DELETE /api/dirs": result = DeleteDir(acc, qs("path")); break;
                    default:   // GET /api/files/content; stored contents are never changed, so it is sent outside the lock
                        FileEntry f = acc.Live(qs("path"));
                        if (f == null || f.IsDir) throw NotFound("Die Datei gibt es nicht.");
                        content = f.Content;
                        result = null;
                        break;
                }
            }
            if (content != null) Send(ctx, 200, "application/octet-stream", content);
            else Reply(ctx, 200, result);
        }

        static long Num(string v, string name, string code = "bad_request")
        {
            long n;
            if (v.Length == 0) return 0;
            if (!long.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out n))
                throw new ApiError(400, code, "Ungültiger Wert für " + name + ".");
            return n;
        }

        // ------------------------------------------------------------------ Konto

        object Session(Account acc)
        {
            string token = Store.Token();
            tokens[token] = acc;
            return new { token, user = new { id = acc.Id, email = acc.Email, name = acc.Name } };
        }

        object Login(string email, string password)
        {
            lock (gate)
            {
                Account acc;
                if (!accounts.TryGetValue(email, out acc) || acc.Password != password)
                    throw new ApiError(401, "invalid_credentials", "E-Mail-Adresse oder Passwort ist falsch.");
                if (!acc.Verified)
                    throw new ApiError(403, "email_unverified", "Bitte bestätige zuerst deine E-Mail-Adresse.");
                if (acc.TotpSecret == null) return Session(acc);
                string challenge = Store.Token();
                challenges[challenge] = Tuple.Create(acc, DateTime.UtcNow + ChallengeLifetime);
                return new { need_2fa = true, challenge };
            }
        }

        object SecondFactor(string challenge, string code)
        {
            lock (gate)
            {
                Tuple<Account, DateTime> c;
                if (!challenges.TryGetValue(challenge, out c))
                    throw new ApiError(401, "invalid_challenge", "Die Anmeldung ist ungültig. Bitte melde dich erneut an.");
                if (DateTime.UtcNow > c.Item2)
                {
                    challenges.Remove(challenge);
                    throw new ApiError(401, "challenge_expired", "Die Anmeldung ist abgelaufen. Bitte melde dich erneut an.");
                }
                Account acc = c.Item1;
                code = code.Trim();
                long step;
                bool ok = code.Length == 6 && code.All(char.IsDigit)
                    && new Totp(Base32Encoding.ToBytes(acc.TotpSecret)).VerifyTotp(code, out step, new VerificationWindow(1, 1));
                if (!ok && acc.RecoveryCodes.Contains(code, StringComparer.OrdinalIgnoreCase) && acc.UsedRecoveryCodes.Add(code))
                    ok = true;
                if (!ok) throw new ApiError(401, "invalid_code", "Der Code stimmt nicht.");
                challenges.Remove(challenge);
                return Session(acc);
            }
        }

        object Register(string name, string email, string password)
        {
            if (name.Trim().Length < 2) throw new ApiError(422, "invalid", "Bitte gib deinen Namen an.");
            if (!email.Contains("@")) throw new ApiError(422, "invalid", "Bitte gib eine gültige E-Mail-Adresse an.");
            if (password.Length < 10) throw new ApiError(422, "invalid", "Das Passwort muss mindestens 10 Zeichen lang sein.");
            lock (gate)
            {
                if (accounts.ContainsKey(email))
                    throw new ApiError(409, "email_taken", "Für diese E-Mail-Adresse gibt es schon ein Konto.");
                var acc = new Account
                {
                    Id = nextId++, Email = email, Password = password, Name = name.Trim(),
                    QuotaBytes = 10L * 1024 * 1024 * 1024
                };
                accounts[email] = acc;
                SendVerification(acc);
            }
            return new { message = "Fast geschafft! Bitte bestätige deine E-Mail-Adresse über den Link, den wir dir geschickt haben." };
        }

        /// In place of a mail: the link goes to the console.
        void SendVerification(Account acc)
        {
            string token = Store.Token();
            verifyTokens[token] = acc;
            lastVerificationLink = Url + "/verify?token=" + token;
            Console.WriteLine("Bestätigungslink für " + acc.Email + ": " + lastVerificationLink);
        }

        void Verify(HttpListenerContext ctx, string token)
        {
            lock (gate)
            {
                Account acc;
                if (!verifyTokens.TryGetValue(token, out acc)) throw NotFound("Dieser Link ist ungültig.");
                acc.Verified = true;
            }
            Send(ctx, 200, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(
                "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>PrimeCloud</title></head>"
                + "<body><h1>E-Mail bestätigt</h1><p>Du kannst dich jetzt in PrimeCloud anmelden.</p></body></html>"));
        }

        object Resend(string email)
        {
            lock (gate)
            {
                Account acc;
                if (accounts.TryGetValue(email, out acc) && !acc.Verified) SendVerification(acc);
            }
            return new { message = "Wir haben dir die E-Mail noch einmal geschickt." };
        }

        object Share(Account acc, string path)
        {
            FileEntry f = acc.Live(path);
            if (f == null) throw NotFound("Die Datei ist nicht in der Cloud.");
            return new { share = new { url = Url + "/s/" + Store.Token(12), path = f.Path } };
        }

        // ------------------------------------------------------------------ Dateien

        static object Cursor(Account acc)
        {
            object plan = null;
            if (acc.Plan != null)
            {
                string until = null;
                if (acc.PlanUntil != null)
                {
                    DateTime u = acc.PlanUntil.Value;
                    u = u.Kind == DateTimeKind.Local ? u.ToUniversalTime() : DateTime.SpecifyKind(u, DateTimeKind.Utc);
                    until = u.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
                }
                plan = new { name = acc.Plan, until };
            }
            return new { cursor = acc.Seq, used_bytes = acc.UsedBytes, quota_bytes = acc.QuotaBytes, plan };
        }

        object Changes(Account acc, long cursor)
        {
            var newer = acc.Files.Values.Where(f => f.Rev > cursor).OrderBy(f => f.Rev).ToList();
            var page = newer.Take(Math.Max(1, PageSize)).ToList();
            bool more = newer.Count > page.Count;
            return new
            {
                changes = page.Select(f => f.Wire()).ToList(),
                cursor = more ? page[page.Count - 1].Rev : acc.Seq,
                has_more = more
            };
        }

        static object Upload(Account acc, Dictionary<string, string> q, byte[] body)
        {
            Func<string, string> qs = k => { string v; return q.TryGetValue(k, out v) ? v : ""; };
            string path = qs("path");
            Store.CheckName(path);
            long size = Num(qs("size"), "size", "bad_upload"), mtime = Num(qs("mtime"), "mtime", "bad_upload");
            long baseRev = Num(qs("base_rev"), "base_rev", "bad_upload");
            string sha = Store.Sha256Hex(body);
            if (qs("size").Length == 0 || body.Length != size || sha != qs("sha256"))
                throw new ApiError(400, "bad_upload", "Die Datei ist unvollständig angekommen.");

            FileEntry old = acc.Live(path);
            if (old != null && old.IsDir) throw ApiError.Conflict(old, "An dieser Stelle liegt schon ein Ordner.");
            if (old != null && old.Rev != baseRev) throw ApiError.Conflict(old);
            if (acc.UsedBytes - (old != null ? old.Size : 0) + size > acc.QuotaBytes)
                throw new ApiError(507, "quota_exceeded", "Dein Speicherplatz ist voll.");

            Store.EnsureParents(acc, path);
            var f = new FileEntry { Path = old != null ? old.Path : path, Size = size, Sha256 = sha, Mtime = mtime, Content = body };
            return new { file = Store.Put(acc, f).Wire() };
        }

        static object Mkdir(Account acc, string path)
        {
            Store.CheckName(path);
            FileEntry f = acc.Live(path);
            if (f != null && !f.IsDir) throw ApiError.Conflict(f, "An dieser Stelle liegt schon eine Datei.");
            if (f == null)
            {
                Store.EnsureParents(acc, path);
                f = Store.Put(acc, new FileEntry { Path = path, IsDir = true, Mtime = Store.NowMs() });
            }
            return new { file = f.Wire() };
        }

        static object DeleteFile(Account acc, string path, long rev)
        {
            FileEntry f = acc.Live(path);
            if (f == null || f.IsDir) throw NotFound("Die Datei gibt es nicht.");
            if (f.Rev != rev) throw ApiError.Conflict(f);
            return new { file = Store.Tombstone(acc, f).Wire() };
        }

        static object DeleteDir(Account acc, string path)
        {
            FileEntry d = acc.Live(path);
            if (d == null || !d.IsDir) throw NotFound("Den Ordner gibt es nicht.");
            string prefix = d.Path + "/";
            if (acc.Files.Values.Any(f => !f.Deleted && f.Path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
                throw new ApiError(409, "not_empty", "Der Ordner ist nicht leer.");
            return new { file = Store.Tombstone(acc, d).Wire() };
        }

        // ------------------------------------------------------------------ Updater

        object Latest()
        {
            string dir = ReleasesDir;
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) throw NotFound("Keine neue Version vorhanden.");
            string best = null;
            Version bestVersion = null;
            foreach (string file in Directory.GetFiles(dir, "PelveLia-*.exe"))
            {
                string name = Path.GetFileName(file);
                Version v;
                if (!Version.TryParse(name.Substring("PelveLia-".Length, name.Length - "PelveLia-".Length - ".exe".Length), out v)) continue;
                if (bestVersion == null || v > bestVersion) { best = name; bestVersion = v; }
            }
            if (best == null) throw NotFound("Keine neue Version vorhanden.");
            return new
            {
                version = bestVersion.ToString(),
                url = Url + "/releases/" + Uri.EscapeDataString(best),
                sha256 = Store.Sha256Hex(File.ReadAllBytes(Path.Combine(dir, best)))
            };
        }

        void ReleaseFile(HttpListenerContext ctx, string name)
        {
            string dir = ReleasesDir;
            if (string.IsNullOrEmpty(dir) || name.Length == 0 || name.IndexOfAny(new[] { '/', '\\', ':' }) >= 0
                || name == "." || name == ".." || !File.Exists(Path.Combine(dir, name)))
                throw NotFound();
            Send(ctx, 200, "application/octet-stream", File.ReadAllBytes(Path.Combine(dir, name)));
        }
    }
}
