/*
 * Checks that Updater.Check fetches a newer release from the server's releases folder into the
 * app-data folder but does not exit while busy, and ignores a release that is not newer. The two
 * file names imply a running version of at least 1.4.0 and below 1.5.0.
 */
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace PelveLia.Tests
{
    public class UpdaterTests : CloudTest
    {
        /// <summary>
        /// Set only by the exit callback handed to Updater.
        /// </summary>
        bool exited;

        async Task CheckWhileBusy(string release, byte[] content)
        {
            var dir = Path.Combine(Dir, "releases");
            Directory.CreateDirectory(dir);
            File.WriteAllBytes(Path.Combine(dir, release), content);
            Server.ReleasesDir = dir;
            // The busy callback always returns true, so a downloaded update must wait instead of
            // calling exit.
            using (var updater = new Updater(new Config { Server = Server.Url }, () => true, () => exited = true))
                await updater.Check();
        }

        [Fact]
        public async Task NewerReleaseIsDownloadedAndWaitsWhileBusy()
        {
            var content = new byte[] { 0x4d, 0x5a, 1, 2, 3 };
            await CheckWhileBusy("PelveLia-1.5.0.exe", content);

            var file = Assert.Single(Directory.GetFiles(Config.AppDataDir, "PelveLia-update-*"));
            Assert.Equal(content, File.ReadAllBytes(file));
            Assert.False(exited);
            // Cleanup deletes the waiting update file from app data.
            Updater.Cleanup();
            Assert.False(File.Exists(file));
        }

        [Fact]
        public async Task ReleaseThatIsNotNewerIsLeftAlone()
        {
            await CheckWhileBusy("PelveLia-1.4.0.exe", new byte[] { 0x4d, 0x5a });
            Assert.Empty(Directory.GetFiles(Config.AppDataDir, "PelveLia-update-*"));
            Assert.False(exited);
        }
    }
}
