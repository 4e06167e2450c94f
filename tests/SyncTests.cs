using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace PelveLia.Tests
{
    public class SyncTests : CloudTest
    {
        [Fact]
        public async Task LocalFileAndFolderReachTheCloud()
        {
            var pc = SignIn("pc1");
            Directory.CreateDirectory(Path.Combine(pc.SyncFolder, "Docs"));
            File.WriteAllText(Path.Combine(pc.SyncFolder, "Docs", "plan.txt"), "Hallo Cloud");
            await Engine(pc).RunOnce();

            var feed = await Feed(pc);
            Assert.Contains(feed, f => f.Path == "Docs" && f.IsDir);
            var file = Assert.Single(feed, f => f.Path == "Docs/plan.txt");
            var copy = Path.Combine(Dir, "copy.txt");
            await Cloud(pc).Download(file.Path, copy, file.Sha256, null, CancellationToken.None);
            Assert.Equal("Hallo Cloud", File.ReadAllText(copy));
        }

        [Fact]
        public async Task FileFromAnotherDeviceArrives()
        {
            Config pc1 = SignIn("pc1"), pc2 = SignIn("pc2");
            SyncEngine e1 = Engine(pc1), e2 = Engine(pc2);
            var seen = new List<Activity>();
            e2.ActivityAdded += seen.Add;

            Write(pc1, "notiz.txt", "von pc1");
            await e1.RunOnce();
            await e2.RunOnce();

            Assert.Equal("von pc1", Read(pc2, "notiz.txt"));
            Assert.Contains(seen, a => a.Kind == ActivityKind.Download && a.Path == "notiz.txt");
        }

        [Fact]
        public async Task DeleteOnOneDeviceRemovesTheFileInTheCloudAndOnTheOther()
        {
            Config pc1 = SignIn("pc1"), pc2 = SignIn("pc2");
            SyncEngine e1 = Engine(pc1), e2 = Engine(pc2);
            Write(pc1, "alt.txt", "weg damit");
            await e1.RunOnce();
            await e2.RunOnce();
            Assert.True(File.Exists(Path.Combine(pc2.SyncFolder, "alt.txt")));

            File.Delete(Path.Combine(pc1.SyncFolder, "alt.txt"));
            await e1.RunOnce();
            Assert.True(Assert.Single(await Feed(pc1), f => f.Path == "alt.txt").Deleted);

            await e2.RunOnce();
            Assert.False(File.Exists(Path.Combine(pc2.SyncFolder, "alt.txt")));
        }

        [Fact]
        public async Task FileChangedOnBothSidesLeavesAConflictCopy()
        {
            Config pc1 = SignIn("pc1"), pc2 = SignIn("pc2");
            SyncEngine e1 = Engine(pc1), e2 = Engine(pc2);
            var seen = new List<Activity>();
            e1.ActivityAdded += seen.Add;
            Write(pc1, "bericht.txt", "v1");
            await e1.RunOnce();
            await e2.RunOnce();

            Write(pc2, "bericht.txt", "v2 von pc2");
            await e2.RunOnce();
            Write(pc1, "bericht.txt", "v2 von pc1, länger");
            await e1.RunOnce();

            Assert.Equal("v2 von pc2", Read(pc1, "bericht.txt"));
            var copy = Assert.Single(Directory.GetFiles(pc1.SyncFolder, "bericht (Konflikt *).txt"));
            Assert.Equal("v2 von pc1, länger", File.ReadAllText(copy));
            Assert.Contains(seen, a => a.Kind == ActivityKind.Conflict && a.Path == "bericht.txt");
            Assert.Contains(await Feed(pc1), f => f.Path == Path.GetFileName(copy));   // the copy is uploaded too
        }

        [Fact]
        public async Task UploadOverANewerCloudVersionKeepsBothVersions()
        {
            Config pc1 = SignIn("pc1"), pc2 = SignIn("pc2");
            var e1 = Engine(pc1);
            Write(pc1, "liste.txt", "v1");
            await e1.RunOnce();

            // Another device uploads between this engine's pull and its upload, so the upload gets a 409.
            File.WriteAllText(Path.Combine(Dir, "other.txt"), "v2 von pc2");
            bool raced = false;
            e1.StatusChanged += s =>
            {
                if (raced || s.Title != "Lade hoch: liste.txt") return;
                raced = true;
                Task.Run(async () =>
                {
                    var rev = (await Feed(pc2)).Single(f => f.Path == "liste.txt").Rev;
                    var other = Path.Combine(Dir, "other.txt");
                    await Cloud(pc2).Upload("liste.txt", other, Util.Sha256File(other), 10, 0, rev, null, CancellationToken.None);
                }).Wait();
            };
            Write(pc1, "liste.txt", "v2 von pc1, länger");
            await e1.RunOnce();

            Assert.True(raced);
            Assert.Equal("v2 von pc2", Read(pc1, "liste.txt"));
            var copy = Assert.Single(Directory.GetFiles(pc1.SyncFolder, "liste (Konflikt *).txt"));
            Assert.Equal("v2 von pc1, länger", File.ReadAllText(copy));
        }

        [Fact]
        public async Task FullQuotaGivesTheErrorStatus()
        {
            Server.AddAccount("voll@example.de", Password, "Voll", quota: 10);
            var pc = SignIn("pc1", "voll@example.de");
            var engine = Engine(pc);
            Write(pc, "zehn.txt", "0123456789");
            await engine.RunOnce();
            Assert.Equal(SyncPhase.Idle, engine.Status.Phase);

            Write(pc, "mehr.txt", "x");
            await engine.RunOnce();
            Assert.Equal(SyncPhase.Error, engine.Status.Phase);
            Assert.Equal(10, engine.UsedBytes);
        }

        [Fact]
        public async Task EndedTokenSignsOut()
        {
            var pc = SignIn("pc1");
            var engine = Engine(pc);
            bool signedOut = false;
            engine.SignedOut += () => signedOut = true;

            await Cloud(pc).Logout();
            await engine.RunOnce();

            Assert.True(signedOut);
            Assert.Equal(SyncPhase.SignedOut, engine.Status.Phase);
        }

        [Fact]
        public async Task NoServerGivesOffline()
        {
            var pc = SignIn("pc1");
            var engine = Engine(pc);
            Server.Dispose();
            await engine.RunOnce();
            Assert.Equal(SyncPhase.Offline, engine.Status.Phase);
        }

        [Fact]
        public async Task PausedEngineSyncsNothingUntilResumed()
        {
            var pc = SignIn("pc1");
            var engine = Engine(pc);
            engine.Pause();
            Write(pc, "später.txt", "erst nach der Pause");
            await engine.RunOnce();
            Assert.Equal(SyncPhase.Paused, engine.Status.Phase);
            Assert.Empty(await Feed(pc));

            engine.Resume();
            for (int i = 0; i < 100 && !(await Feed(pc)).Any(f => f.Path == "später.txt"); i++) await Task.Delay(200);
            Assert.Contains(await Feed(pc), f => f.Path == "später.txt");
        }

        [Fact]
        public async Task NameTheCloudRefusesIsSkippedAndTheRestSyncs()
        {
            var pc = SignIn("pc1");
            var engine = Engine(pc);
            Write(pc, "aux.txt", "reservierter Name");
            Write(pc, "gut.txt", "erlaubt");
            var run = engine.RunOnce();
            Assert.Same(run, await Task.WhenAny(run, Task.Delay(20000)));

            Assert.Equal(SyncPhase.Idle, engine.Status.Phase);
            Assert.Equal(1, engine.SkippedCount);
            Assert.Equal(new[] { "gut.txt" }, (await Feed(pc)).Select(f => f.Path));
        }

        [DllImport("libc")] static extern int chmod(string path, int mode);
        [DllImport("libc")] static extern int seteuid(int euid);

        [Fact]
        public async Task UnreadableFolderKeepsItsFilesInTheCloud()
        {
            var pc = SignIn("pc1");
            var engine = Engine(pc);
            var fotos = Path.Combine(pc.SyncFolder, "Fotos");
            Directory.CreateDirectory(fotos);
            File.WriteAllText(Path.Combine(fotos, "urlaub.jpg"), "Bild");
            await engine.RunOnce();

            // Access denied to the folder. Root reads it all the same, so the cycle runs as "nobody",
            // for whom the rest of the test folder stays writable.
            foreach (var d in Directory.GetDirectories(Dir, "*", SearchOption.AllDirectories).Append(Dir)) chmod(d, 0x1FF);
            chmod(fotos, 0);
            seteuid(65534);
            try { await engine.RunOnce(); }
            finally { seteuid(0); chmod(fotos, 0x1FF); }

            Assert.False(Assert.Single(await Feed(pc), f => f.Path == "Fotos/urlaub.jpg").Deleted);
        }

        [Fact]
        public async Task LongChangeFeedArrivesPageByPage()
        {
            Server.PageSize = 2;
            Config pc1 = SignIn("pc1"), pc2 = SignIn("pc2");
            for (int i = 1; i <= 5; i++) Write(pc1, "datei" + i + ".txt", "Inhalt " + i);
            await Engine(pc1).RunOnce();
            await Engine(pc2).RunOnce();
            for (int i = 1; i <= 5; i++) Assert.Equal("Inhalt " + i, Read(pc2, "datei" + i + ".txt"));
        }
    }
}
