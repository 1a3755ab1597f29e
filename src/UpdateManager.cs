/*
 * Brings the working-directory game folder in line with a server whose base URL comes from
 * UPDATE_SERVER. The server's filelist.txt, banned.txt and changelog.rtf are fetched as text, and
 * files are downloaded from its files/ folder. PrepareUpdate compares filelist.txt with the local
 * files and fills pendingFiles. StartUpdate then works through that list in order, so it must be
 * called after PrepareUpdate. Progress and messages go to the WPF controls asynchronously through
 * their dispatchers.
 */
namespace WarPackUpdater
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Security.Cryptography;
    using System.Windows.Controls;
    using System.Windows.Threading;

    /// <summary>
    /// Keeps the game folder (the working directory) in step with the download server. Only Log
    /// and StepProgress touch WPF types, so the other members also run where WPF does not.
    /// </summary>
    public class UpdateManager
    {
        /// <summary>
        /// Compared by exact string with the path column of filelist.txt, so only a top-level
        /// "Update.exe" entry counts as the updater.
        /// </summary>
        private const string UpdaterName = "Update.exe";

        /// <summary>
        /// Polled by StartUpdate before each file, so a cancel takes effect between files and never
        /// interrupts a download in progress.
        /// </summary>
        public bool cancellationPending;

        /// <summary>
        /// Read once, when the instance is constructed. Names are appended directly to this value,
        /// so it must end with a slash.
        /// </summary>
        private readonly string server = Environment.GetEnvironmentVariable("UPDATE_SERVER") ?? "http://download.fernhill.example/";

        /// <summary>
        /// Holds relative paths as written in filelist.txt, paired with their action. Order matters
        /// because StartUpdate processes the entries from first to last.
        /// </summary>
        private readonly List<KeyValuePair<string, UpdateAction>> pendingFiles = new List<KeyValuePair<string, UpdateAction>>();

        public bool ForceUpdate { get; set; }

        public ProgressBar TotalProgressBar { get; set; }

        public RichTextBox UpdateLog { get; set; }

        public int FileCount { get; private set; }

        public bool IsOnline()
        {
            try
            {
                // Only a WebException counts as offline; any other exception thrown while fetching
                // the list propagates to the caller.
                this.Download("filelist.txt");
                return true;
            }
            catch (WebException)
            {
                return false;
            }
        }

        public string GetChangeLog()
        {
            return this.Download("changelog.rtf");
        }

        public bool StartConditionsFulfilled()
        {
            if (!File.Exists(LocalPath(@"System\swrepubliccommando.exe")))
            {
                this.Log("Update.exe has to be started from the game folder.");
                return false;
            }

            // The process name is matched without the ".exe" extension.
            if (Process.GetProcessesByName("swrepubliccommando").Length > 0)
            {
                this.Log("Close the game before updating.");
                return false;
            }

            return true;
        }

        public bool IsPlayerBanned()
        {
            // The match is exact and case-sensitive, so banned.txt must hold the uppercase hex IDs
            // that IdManager produces.
            return this.DownloadLines("banned.txt").Contains(new IdManager().GetHardwareId());
        }

        /// <summary>
        /// Reads filelist.txt ("relative\path|md5", or "relative\path|" for a removed file) and keeps
        /// the files to act on, Update.exe first so that a new updater takes over before the rest.
        /// </summary>
        public void PrepareUpdate()
        {
            this.pendingFiles.Clear();
            foreach (var line in this.DownloadLines("filelist.txt"))
            {
                // Each line needs a '|'. parts[1] is the expected lowercase MD5, or empty when the
                // file should not exist.
                var parts = line.Split('|');
                var path = LocalPath(parts[0]);
                UpdateAction action;
                if (parts[1].Length == 0)
                {
                    action = File.Exists(path) ? UpdateAction.Delete : UpdateAction.Unchanged;
                }
                else if (!File.Exists(path))
                {
                    action = UpdateAction.Add;
                }
                else
                {
                    // A plain string comparison with Md5's lowercase output, so an uppercase hash
                    // in filelist.txt marks the file as Update every time.
                    action = Md5(path) == parts[1] ? UpdateAction.Unchanged : UpdateAction.Update;
                }

                if (action != UpdateAction.Unchanged)
                {
                    // Inserting at index 0 puts the updater ahead of every other entry. For
                    // example, "a.txt" then "Update.exe" gives [Update.exe, a.txt].
                    this.pendingFiles.Insert(parts[0] == UpdaterName ? 0 : this.pendingFiles.Count, new KeyValuePair<string, UpdateAction>(parts[0], action));
                }
            }

            this.FileCount = this.pendingFiles.Count;
        }

        public void StartUpdate()
        {
            // Also reached when PrepareUpdate has not run, because the list is then empty.
            if (this.pendingFiles.Count == 0)
            {
                this.Log("WarPack is up to date.");
                return;
            }

            using (WebClient client = new WebClient())
            {
                foreach (var file in this.pendingFiles)
                {
                    if (this.cancellationPending)
                    {
                        this.Log("Update cancelled");
                        return;
                    }

                    var path = LocalPath(file.Key);
                    if (file.Value == UpdateAction.Delete)
                    {
                        // Delete entries are only created for files that existed when
                        // PrepareUpdate ran.
                        File.Delete(path);
                        this.Log("Deleted " + file.Key);
                    }
                    else if (file.Key == UpdaterName)
                    {
                        // The running Update.exe cannot be overwritten; the new copy replaces it
                        // (MainWindow.ForceUpdate) and resumes the update.
                        var newUpdater = LocalPath("Update_n.exe");
                        client.DownloadFile(this.server + "files/" + UpdaterName, newUpdater);
                        // The process exits here, and the updater is always first in the list. As
                        // a result, no other pending file has been handled yet, and StepProgress
                        // is not called for this entry.
                        Process.Start(newUpdater);
                        Environment.Exit(0);
                    }
                    else
                    {
                        // Creates nested folders for new files such as System\x.u. It does nothing
                        // when the folder already exists.
                        Directory.CreateDirectory(Path.GetDirectoryName(path));
                        // The server URL uses forward slashes, while the local path uses the
                        // platform separator.
                        client.DownloadFile(this.server + "files/" + file.Key.Replace('\\', '/'), path);
                        this.Log((file.Value == UpdateAction.Add ? "Added " : "Updated ") + file.Key);
                    }

                    this.StepProgress();
                }
            }

            this.Log("Update finished");
        }

        private static string LocalPath(string relativePath)
        {
            // Backslashes from filelist.txt become the platform separator, so the same list works
            // on any OS.
            return Path.Combine(Directory.GetCurrentDirectory(), relativePath.Replace('\\', Path.DirectorySeparatorChar));
        }

        private static string Md5(string path)
        {
            using (MD5 md5 = MD5.Create())
            using (FileStream stream = File.OpenRead(path))
            {
                // Lowercase hex without dashes, which is the form filelist.txt hashes are compared
                // against.
                return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", string.Empty).ToLowerInvariant();
            }
        }

        private string Download(string name)
        {
            using (WebClient client = new WebClient())
            {
                return client.DownloadString(this.server + name);
            }
        }

        private string[] DownloadLines(string name)
        {
            // Splitting on both characters with RemoveEmptyEntries handles \r\n and \n endings, as
            // well as blank lines.
            return this.Download(name).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }

        private void Log(string text)
        {
            // BeginInvoke queues the append on the control's UI thread without waiting, so the
            // update can run on a worker thread. UpdateLog must be set first.
            this.UpdateLog.Dispatcher.BeginInvoke(
                DispatcherPriority.Background,
                new Action(() => this.UpdateLog.AppendText("\r" + DateTime.Now.ToString() + ": " + text)));
        }

        private void StepProgress()
        {
            // Each call adds one to the bar on its UI thread. The bar's maximum is not set here.
            this.TotalProgressBar.Dispatcher.BeginInvoke(
                DispatcherPriority.Background,
                new Action(() => this.TotalProgressBar.Value++));
        }
    }
}
