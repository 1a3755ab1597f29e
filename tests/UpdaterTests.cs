// Tests change the working directory and UPDATE_SERVER, so none may run beside another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace WarPackUpdater.Tests
{
    using System;
    using System.IO;
    using System.Security.Cryptography;
    using System.Text;
    using Xunit;

    /// <summary>
    /// Each test gets a fresh game folder as working directory and a file:// download server.
    /// </summary>
    public class UpdaterTests : IDisposable
    {
        /// <summary>
        /// Saved so that Dispose can restore the process-wide working directory.
        /// </summary>
        private readonly string previousDirectory = Directory.GetCurrentDirectory();

        private readonly string server = Directory.CreateTempSubdirectory().FullName;

        private readonly string game = Directory.CreateTempSubdirectory().FullName;

        public UpdaterTests()
        {
            Environment.SetEnvironmentVariable("UPDATE_SERVER", new Uri(this.server + "/").AbsoluteUri);
            // LocalPath and IdManager both resolve paths against the working directory, so the
            // game folder must be current.
            Directory.SetCurrentDirectory(this.game);
            Directory.CreateDirectory(Path.Combine(this.game, "System"));
        }

        public void Dispose()
        {
            // Restored before the deletes, so the game folder is no longer the working directory
            // when it is removed.
            Directory.SetCurrentDirectory(this.previousDirectory);
            Environment.SetEnvironmentVariable("UPDATE_SERVER", null);
            Directory.Delete(this.server, true);
            Directory.Delete(this.game, true);
        }

        [Fact]
        public void IsOnlineOnlyWhenTheFileListCanBeFetched()
        {
            // The server folder is empty at this point, so the download fails with a WebException.
            Assert.False(new UpdateManager().IsOnline());
            File.WriteAllText(Path.Combine(this.server, "filelist.txt"), string.Empty);
            Assert.True(new UpdateManager().IsOnline());
        }

        [Fact]
        public void GetChangeLogGivesTheServersRtf()
        {
            File.WriteAllText(Path.Combine(this.server, "changelog.rtf"), @"{\rtf1 Fixed maps\par}");
            Assert.Equal(@"{\rtf1 Fixed maps\par}", new UpdateManager().GetChangeLog());
        }

        [Fact]
        public void IsPlayerBannedWhenBannedTxtHoldsThisMachinesId()
        {
            var banned = Path.Combine(this.server, "banned.txt");
            // Starts with a single line that cannot match a hex ID.
            File.WriteAllText(banned, "OTHER\r\n");
            Assert.False(new UpdateManager().IsPlayerBanned());
            File.AppendAllText(banned, new IdManager().GetHardwareId() + "\r\n");
            Assert.True(new UpdateManager().IsPlayerBanned());
        }

        [Fact]
        public void PrepareUpdateKeepsAddedChangedAndRemovedFiles()
        {
            File.WriteAllText(Path.Combine(this.game, "same.txt"), "same");
            File.WriteAllText(Path.Combine(this.game, "changed.txt"), "old");
            File.WriteAllText(Path.Combine(this.game, "System", "removed.txt"), "removed");
            // same.txt matches its hash and is left out. changed.txt becomes Update and
            // missing.txt becomes Add. removed.txt exists and becomes Delete. gone.txt is absent
            // and is left out. That makes 3 entries.
            File.WriteAllText(
                Path.Combine(this.server, "filelist.txt"),
                "same.txt|" + Md5("same") + "\r\nchanged.txt|" + Md5("new") + "\r\nSystem\\missing.txt|" + Md5("missing") +
                "\r\nSystem\\removed.txt|\r\ngone.txt|\r\n");

            var updateManager = new UpdateManager();
            updateManager.PrepareUpdate();

            Assert.Equal(3, updateManager.FileCount);
        }

        [Fact]
        public void StartConditionsFulfilledInAGameFolder()
        {
            // An empty file is enough, since only its existence is checked.
            File.WriteAllText(Path.Combine(this.game, "System", "swrepubliccommando.exe"), string.Empty);
            Assert.True(new UpdateManager().StartConditionsFulfilled());
        }

        [Fact]
        public void GetHardwareIdIsStable()
        {
            var id = new IdManager().GetHardwareId();
            Assert.NotEmpty(id);
            // Separate instances must yield the same ID, because nothing is cached between calls.
            Assert.Equal(id, new IdManager().GetHardwareId());
        }

        [Fact]
        public void MergeStatsIdsAddsThisMachinesIdOnce()
        {
            var statsIds = Path.Combine(this.game, "System", "StatsIds.txt");
            File.WriteAllText(statsIds, "OTHER");

            new IdManager().MergeStatsIds();
            // The second call finds the ID already listed and leaves the file unchanged.
            new IdManager().MergeStatsIds();

            Assert.Equal(new[] { "OTHER", new IdManager().GetHardwareId() }, File.ReadAllLines(statsIds));
        }

        private static string Md5(string content)
        {
            // File.WriteAllText writes UTF-8 without a byte order mark, so this lowercase hex
            // matches UpdateManager's file hash for the same text.
            return Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(content)));
        }
    }
}
