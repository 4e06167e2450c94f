using System;
namespace PelveLia {
    /// <summary>A call to the server failed. <see cref="Status"/> is 0 when no reply was received
    /// (offline, DNS failure, timeout) or the HTTP status and the server's stable error <see cref="Code"/>
    /// otherwise. <see cref="IsTransient"/> separates "try again later" from "this request is wrong".</summary>
    internal class ApiException : Exception {
        public int Status { get; private set; }
        public string Code { get; private set; }
        /// <summary>The decoded response body (may be null).</summary>
        public JObj Body { get; private set; }
        /// <summary>
        /// Status 0 means no reply was received.
        /// </summary>
        public ApiException(int status, string code, string message, JObj body) : base(message) {
            Status = status; Code = code; Body = body;
        }
        /// <summary>True when retrying later can help (offline, 5xx other than 507, 429). False otherwise.</summary>
        public bool IsTransient {
            // 507 is a 5xx yet counts as permanent, so it is excluded before the range test; 429
            // lies below 500 and needs its own clause. Example: 503 and 0 retry, 507 and 404 do
            // not.
            get { return Status == 0 || (Status >= 500 && Status != 507) || Status == 429; }
        }
    }

    /// <summary>One row of the cloud file index (mirrors the server model's wire fields).</summary>
    internal class RemoteFile {
        public string Path; public bool IsDir; public long Size; public string Sha256;
        public long Mtime; public long Rev; public bool Deleted;
        /// <summary>
        /// Every field is read straight from the wire object with no checks, so whatever JObj
        /// returns for an absent key is what lands here.
        /// </summary>
        public static RemoteFile From(JObj o) {
            return new RemoteFile {
                Path = o.Str("path"), IsDir = o.Bool("is_dir"), Size = o.Long("size"), Sha256 = o.Str("sha256"),
                Mtime = o.Long("mtime"), Rev = o.Long("rev"), Deleted = o.Bool("deleted")
            };
        }
    }
}
