using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PelveLia
{
    /// Spricht mit dem Cloud-Server: JSON hin und zurück, Dateien als Datenstrom. Jeder Fehler kommt als
    /// ApiException – Status 0 heißt, es kam keine Antwort.
    class ApiClient
    {
        static readonly TimeSpan CallTimeout = TimeSpan.FromSeconds(30);

        private readonly string server;
        private readonly HttpClient http;

        public ApiClient(string server) : this(server, null) { }

        public ApiClient(string server, string token)
        {
            this.server = (server ?? "").TrimEnd('/');
            // Uploads and downloads may take longer than any fixed limit; plain calls get their own
            // timeout in Call.
            http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
            if (token != null) http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        // ---------------------------------------------------------- Konto

        public Task<JObj> Login(string email, string password, string device)
        {
            return Call(HttpMethod.Post, "/api/login", new { email, password, device });
        }

        public Task<JObj> SecondFactor(string challenge, string code)
        {
            return Call(HttpMethod.Post, "/api/login/2fa", new { challenge, code });
        }

        public Task<JObj> Register(string name, string email, string password)
        {
            return Call(HttpMethod.Post, "/api/register", new { name, email, password });
        }

        public Task<JObj> ResendVerification(string email)
        {
            return Call(HttpMethod.Post, "/api/verify/resend", new { email });
        }

        public Task<JObj> Logout() { return Call(HttpMethod.Post, "/api/logout", new { }); }

        public Task<JObj> CreateShare(string path) { return Call(HttpMethod.Post, "/api/shares", new { path }); }

        // ---------------------------------------------------------- Dateien

        public Task<JObj> Cursor() { return Call(HttpMethod.Get, "/api/cursor", null); }

        public Task<JObj> Changes(long cursor) { return Call(HttpMethod.Get, "/api/changes?cursor=" + cursor, null); }

        public Task<JObj> Mkdir(string path) { return Call(HttpMethod.Post, "/api/mkdir", new { path }); }

        public Task<JObj> DeleteFile(string path, long rev)
        {
            return Call(HttpMethod.Delete, "/api/files?path=" + Uri.EscapeDataString(path) + "&rev=" + rev, null);
        }

        public Task<JObj> DeleteEmptyDir(string path)
        {
            return Call(HttpMethod.Delete, "/api/dirs?path=" + Uri.EscapeDataString(path), null);
        }

        /// Lädt die Datei in targetFile und prüft dabei ihre SHA-256; eine Abweichung ist eine IOException.
        public async Task Download(string path, string targetFile, string sha256, Action<long> progress, CancellationToken ct)
        {
            var req = new HttpRequestMessage(HttpMethod.Get, server + "/api/files/content?path=" + Uri.EscapeDataString(path));
            using (var resp = await Send(req, HttpCompletionOption.ResponseHeadersRead, ct))
            using (var input = await resp.Content.ReadAsStreamAsync())
            using (var output = new FileStream(targetFile, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16))
            using (var sha = SHA256.Create())
            {
                var buf = new byte[1 << 16];
                long done = 0;
                int n;
                while ((n = await input.ReadAsync(buf, 0, buf.Length, ct)) > 0)
                {
                    await output.WriteAsync(buf, 0, n, ct);
                    sha.TransformBlock(buf, 0, n, null, 0);
                    done += n;
                    if (progress != null) progress(done);
                }
                sha.TransformFinalBlock(buf, 0, 0);
                if (sha256 != null && !string.Equals(Util.Hex(sha.Hash), sha256, StringComparison.OrdinalIgnoreCase))
                    throw new IOException("Prüfsumme stimmt nicht: " + path);
            }
        }

        /// Lädt die lokale Datei hoch. baseRev ist die Version, auf der die Änderung beruht (0 = neu).
        public async Task<RemoteFile> Upload(string path, string localFile, string sha256, long size, long mtimeMs, long baseRev,
            Action<long> progress, CancellationToken ct)
        {
            var url = server + "/api/files/content?path=" + Uri.EscapeDataString(path) + "&sha256=" + sha256
                + "&size=" + size + "&mtime=" + mtimeMs + "&base_rev=" + baseRev;
            using (var file = new FileStream(localFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1 << 16))
            {
                var req = new HttpRequestMessage(HttpMethod.Put, url) { Content = new ProgressContent(file, progress) };
                using (var resp = await Send(req, HttpCompletionOption.ResponseContentRead, ct))
                    return RemoteFile.From(Json.Parse(await resp.Content.ReadAsStringAsync()).Obj("file"));
            }
        }

        // ---------------------------------------------------------- Transport

        async Task<JObj> Call(HttpMethod method, string pathAndQuery, object body)
        {
            var req = new HttpRequestMessage(method, server + pathAndQuery);
            if (body != null) req.Content = new StringContent(Json.Write(body), Encoding.UTF8, "application/json");
            using (var resp = await Send(req, HttpCompletionOption.ResponseContentRead, CancellationToken.None, CallTimeout))
                return Json.Parse(await resp.Content.ReadAsStringAsync());
        }

        /// Schickt die Anfrage; ohne Antwort Status 0, bei einem Fehlerstatus dessen Code, Meldung und Inhalt.
        /// Nur ct bricht ab (OperationCanceledException); eine abgelaufene Wartezeit zählt als keine Antwort.
        async Task<HttpResponseMessage> Send(HttpRequestMessage req, HttpCompletionOption completion, CancellationToken ct,
            TimeSpan? timeout = null)
        {
            HttpResponseMessage resp;
            using (var limit = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                if (timeout != null) limit.CancelAfter(timeout.Value);
                try { resp = await http.SendAsync(req, completion, limit.Token); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception e) when (e is HttpRequestException || e is WebException || e is OperationCanceledException || e is IOException)
                {
                    Log.Write("Keine Antwort von " + req.RequestUri.Host + ": " + e.Message);
                    throw new ApiException(0, null, "Keine Verbindung zum Server. Bitte prüfe deine Internetverbindung.", null);
                }
            }
            if (resp.IsSuccessStatusCode) return resp;

            int status = (int)resp.StatusCode;
            JObj body = null;
            try { body = Json.Parse(await resp.Content.ReadAsStringAsync()); } catch { }
            resp.Dispose();
            string message = body != null ? body.Str("message") : null;
            throw new ApiException(status, body != null ? body.Str("error") : null,
                message ?? "Der Server hat mit Fehler " + status + " geantwortet.", body);
        }

        /// Der Dateiinhalt als Datenstrom, mit Meldung der gesendeten Bytes.
        sealed class ProgressContent : HttpContent
        {
            private readonly Stream source;
            private readonly Action<long> progress;

            public ProgressContent(Stream source, Action<long> progress)
            {
                this.source = source;
                this.progress = progress;
                Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            }

            protected override async Task SerializeToStreamAsync(Stream stream, TransportContext context)
            {
                var buf = new byte[1 << 16];
                long done = 0;
                int n;
                while ((n = await source.ReadAsync(buf, 0, buf.Length)) > 0)
                {
                    await stream.WriteAsync(buf, 0, n);
                    done += n;
                    if (progress != null) progress(done);
                }
            }

            protected override bool TryComputeLength(out long length) { length = source.Length; return true; }
        }
    }
}
