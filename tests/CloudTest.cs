using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CloudStub;
using Xunit;

// Config, Log and the sync state share the data folder named by PAC_APPDATA: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PelveLia.Tests
{
    /// Each test gets the cloud stand-in on loopback, an account and an empty temporary folder.
    public abstract class CloudTest : IDisposable
    {
        internal const string Email = "anna@example.de", Password = "Passwort123";
        internal readonly CloudServer Server = new CloudServer();
        internal readonly string Dir = Path.Combine(Path.GetTempPath(), "pelvelia-" + Guid.NewGuid().ToString("N"));
        readonly List<SyncEngine> engines = new List<SyncEngine>();

        protected CloudTest()
        {
            Environment.SetEnvironmentVariable("PAC_APPDATA", Path.Combine(Dir, "appdata"));
            Server.Start();
            Server.AddAccount(Email, Password, "Anna Muster");
        }

        /// Signs a device in and keeps what LoginWindow.CompleteLogin and FinishSetup keep; each device
        /// has its own folder.
        internal Config SignIn(string device, string email = Email)
        {
            var r = new ApiClient(Server.Url).Login(email, Password, device).Result;
            var cfg = new Config { Server = Server.Url, Email = email, UserId = r.Obj("user").Long("id"),
                SyncFolder = Path.Combine(Dir, device) };
            cfg.SetToken(r.Str("token"));
            Directory.CreateDirectory(cfg.SyncFolder);
            return cfg;
        }

        /// The engine joined as AppHost.StartEngine joins it.
        internal SyncEngine Engine(Config cfg)
        {
            var engine = new SyncEngine(cfg, new ApiClient(cfg.Server, cfg.GetToken()));
            engines.Add(engine);
            return engine;
        }

        internal static ApiClient Cloud(Config cfg) { return new ApiClient(cfg.Server, cfg.GetToken()); }

        internal static async Task<List<RemoteFile>> Feed(Config cfg)
        {
            return (await Cloud(cfg).Changes(0)).Arr("changes").Select(RemoteFile.From).ToList();
        }

        internal static void Write(Config cfg, string name, string text) { File.WriteAllText(Path.Combine(cfg.SyncFolder, name), text); }
        internal static string Read(Config cfg, string name) { return File.ReadAllText(Path.Combine(cfg.SyncFolder, name)); }

        public void Dispose()
        {
            foreach (var e in engines) e.Dispose();
            Server.Dispose();
            try { Directory.Delete(Dir, true); } catch { }
        }
    }
}
