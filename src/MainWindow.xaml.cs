/*
 * Runs the updater's main window. On construction it registers a resolver for assemblies embedded
 * as resources, checks that the download server is reachable, loads the changelog and wires a
 * BackgroundWorker. That worker's work method runs the UpdateManager's start check, preparation
 * and update, while one button either starts the worker or cancels it. When the process runs from
 * a file named Update_n.exe, the window moves its own executable over Update.exe and immediately
 * starts a forced update. The completion handler then restores the cursor, the button label and
 * the game button.
 */
namespace WarPackUpdater
{
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Reflection;
    using System.Text;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Documents;
    using System.Windows.Input;
    using System.Windows.Threading;

    public partial class MainWindow : Window
    {
        /// <summary>
        /// Shared by the constructor, the worker and the click handler; its ForceUpdate and
        /// cancellationPending flags carry state between them.
        /// </summary>
        private UpdateManager um;

        private BackgroundWorker worker = new BackgroundWorker();

        public MainWindow()
        {
            try
            {
                // Registered before anything else, so any assembly that later steps cannot find is
                // looked up in this assembly's resources.
                AppDomain.CurrentDomain.AssemblyResolve += OnResolveAssembly;

                this.um = new UpdateManager();
                this.InitializeComponent();
                this.PreviewKeyDown += (sender, e) =>
                {
                    if (e.Key == Key.I && Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift)) this.IdHotkeyExecuted();
                };

                // When offline, the changelog and worker are never set up; the user is told and
                // the process exits with code 0.
                if (this.um.IsOnline())
                {
                    this.PopulateChangeLog();
                    this.worker.WorkerSupportsCancellation = true;
                    this.worker.DoWork += new DoWorkEventHandler(this.PerformUpdate);
                    this.worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(update_completed);

                    // The worker handlers are attached before this check because ForceUpdate
                    // starts the worker at once through Update_Click.
                    if (this.IsUpdaterReplaced())
                    {
                        this.ForceUpdate();
                    }
                }
                else
                {
                    MessageBox.Show(
                        "Connection to Download-Server could not be established. Test your internet connection and restart the updater. If the error remains, the Fernhill Servers might be undergoing maintenance. Please try again later.",
                        "Error");
                    Environment.Exit(0);
                }
            }
            catch (Exception exception)
            {
                // Reports the message and stack trace but leaves the window open, possibly half
                // initialised.
                MessageBox.Show(
                    exception.Message + Environment.NewLine + exception.StackTrace + Environment.NewLine +
                    "Please visit 'forums.fernhill.example' for further help.", "Error");
            }
        }

        /// <summary>
        /// Runs on the UI thread during construction. It queues a log line, blocks for one second,
        /// then replaces Update.exe with the running executable. Setting ForceUpdate suppresses
        /// PerformUpdate's "Update started" line, and update_completed clears it again.
        /// </summary>
        private void ForceUpdate()
        {
            Application.Current.Dispatcher.BeginInvoke(
                DispatcherPriority.Background,
                new Action(() => this.UpdateLog.AppendText("\r" + DateTime.Now.ToString() + ": Update continued after replacing Update.exe")));
            Thread.Sleep(1000);

            // Built from the current directory, not from the executable's own folder.
            var targetPath = Directory.GetCurrentDirectory() + @"\Update.exe";
            if (File.Exists(targetPath))
            {
                File.Delete(targetPath);
            }

            FileInfo currentExecutable = new FileInfo(Process.GetCurrentProcess().MainModule.FileName);
            currentExecutable.MoveTo(targetPath);

            this.um.ForceUpdate = true;
            IdManager idManager = new IdManager();
            idManager.MergeStatsIds();
            // Null arguments are fine here; since the worker is not yet busy, this call starts an
            // update.
            this.Update_Click(null, null);
        }

        /// <summary>
        /// Maps the requested name to a resource name: a culture-neutral "Foo" becomes "Foo.dll",
        /// and "Foo" with culture "de" becomes "de\Foo.dll". Returns null when no such resource
        /// exists, leaving resolution to fail as usual.
        /// </summary>
        private static Assembly OnResolveAssembly(object sender, ResolveEventArgs args)
        {
            Assembly thisAssembly = Assembly.GetExecutingAssembly();
            AssemblyName assemblyName = new AssemblyName(args.Name);

            var path = assemblyName.Name + ".dll";
            if (assemblyName.CultureInfo.Equals(CultureInfo.InvariantCulture) == false) path = $@"{assemblyName.CultureInfo}\{path}";

            using (Stream stream = thisAssembly.GetManifestResourceStream(path))
            {
                if (stream == null) return null;

                byte[] assemblyRawBytes = new byte[stream.Length];
                stream.Read(assemblyRawBytes, 0, assemblyRawBytes.Length);
                return Assembly.Load(assemblyRawBytes);
            }
        }

        private void IdHotkeyExecuted()
        {
            Application.Current.Dispatcher.BeginInvoke(
                DispatcherPriority.Background,
                new Action(() => this.UpdateLog.AppendText("\r" + DateTime.Now.ToString() + ": ID -> " + new IdManager().GetHardwareId())));
        }

        /// <summary>
        /// Runs on the worker thread. Exceptions inside the try are handled here, so they show up
        /// as a message box and log line rather than through the completion handler's Error.
        /// </summary>
        private void PerformUpdate(object sender, DoWorkEventArgs e) //background worker work method
        {
            try
            {
                if (!this.um.ForceUpdate)
                {
                    Application.Current.Dispatcher.BeginInvoke(
                    DispatcherPriority.Background,
                    new Action(() => this.UpdateLog.AppendText("\r" + DateTime.Now.ToString() + ": Update started")));
                }
                // Hands the controls to the manager, which logs and steps the bar itself during
                // StartUpdate.
                this.um.TotalProgressBar = this.TotalProgressbar;
                this.um.UpdateLog = this.UpdateLog;

                // Switches to the log tab so progress is visible.
                Application.Current.Dispatcher.BeginInvoke(
                DispatcherPriority.Background,
                new Action(() => this.Tabs.SelectedIndex = 1));

                if (this.um.StartConditionsFulfilled())
                {
                    if (this.um.IsPlayerBanned() == false)
                    {
                        this.um.PrepareUpdate();
                        // Synchronous Invoke ensures the bar's maximum, taken from FileCount after
                        // PrepareUpdate, and its zero value are set before StartUpdate begins.
                        this.TotalProgressbar.Dispatcher.Invoke(
                            () => this.TotalProgressbar.Maximum = this.um.FileCount,
                            DispatcherPriority.Background);
                        this.TotalProgressbar.Dispatcher.Invoke(
                            () => this.TotalProgressbar.Value = 0,
                            DispatcherPriority.Background);
                        this.um.StartUpdate();
                        // Sets the bar to full once StartUpdate returns.
                        this.TotalProgressbar.Dispatcher.Invoke(
                            () => this.TotalProgressbar.Value = this.TotalProgressbar.Maximum,
                            DispatcherPriority.Background);
                    }
                    else
                    {
                        Application.Current.Dispatcher.BeginInvoke(
                        DispatcherPriority.Background,
                        new Action(() => this.UpdateLog.AppendText("\r" + DateTime.Now.ToString() + ": WarPack is up to date.")));
                    }
                }
            }
            catch (Exception)
            {
                MessageBox.Show(
                    "Update cancelled due to unexepcted error.",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Asterisk);
                this.UpdateLog.Dispatcher.Invoke(
                    new Action(() => this.UpdateLog.AppendText("\r" + DateTime.Now.ToString() + ": Update aborted")),
                    DispatcherPriority.Background);
            }
        }

        /// <summary>
        /// Runs on the UI thread after PerformUpdate finishes. Resetting ForceUpdate means a later
        /// manual click logs "Update started" again.
        /// </summary>
        private void update_completed(object sender, RunWorkerCompletedEventArgs e)
        {
            this.Cursor = Cursors.Arrow;
            this.um.ForceUpdate = false;

            if (e.Error != null)
            {
                MessageBox.Show(e.Error.Message);
            }

            this.UpdateButton.Content = "Update";
            this.StartGameButton.IsEnabled = true;
        }

        /// <summary>
        /// True when the running file's path contains Update_n.exe, for example
        /// "C:\Game\Update_n.exe".
        /// </summary>
        private bool IsUpdaterReplaced()
        {
            return Process.GetCurrentProcess().MainModule.FileName.Contains("Update_n.exe");
        }

        /// <summary>
        /// The changelog text is treated as RTF and replaces the whole document. ASCII encoding
        /// turns any non-ASCII character into '?' before loading.
        /// </summary>
        private void PopulateChangeLog()
        {
            var changeLogContent = this.um.GetChangeLog();
            byte[] byteArray = Encoding.ASCII.GetBytes(changeLogContent);

            using (MemoryStream stream = new MemoryStream(byteArray))
            {
                TextRange range = new TextRange(this.ChangeLog.Document.ContentStart, this.ChangeLog.Document.ContentEnd);
                range.Load(stream, DataFormats.Rtf);
            }
        }

        /// <summary>
        /// Besides the button, ForceUpdate calls this with null arguments.
        /// </summary>
        private void Update_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!this.worker.IsBusy)
                {
                    // The same button starts and cancels; the worker's busy state decides which.
                    // Cleared before the worker starts: a cancel from the previous run would otherwise
                    // stop this one, and a cancel clicked while the worker checks or prepares must stay.
                    this.um.cancellationPending = false;
                    this.worker.RunWorkerAsync();

                    // worker is not busy and starts new update
                    this.Cursor = Cursors.Wait;

                    // update buttons
                    this.UpdateButton.Content = "Cancel";
                    this.StartGameButton.IsEnabled = false;
                }
                else
                {
                    // if busy stops update progress
                    this.worker.CancelAsync();

                    // PerformUpdate never reads the worker's CancellationPending, so this flag on
                    // the manager is the only cancel signal the shown code passes on. The button
                    // keeps reading "Cancel" until update_completed runs.
                    this.um.cancellationPending = true;
                }
            }
            catch (Exception exception)
            {
                MessageBox.Show(exception.StackTrace, exception.Message);
            }
        }

        private void StartSwrc_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Resolved against the current directory, so launching fails if the updater was
                // started from elsewhere.
                Process.Start(Directory.GetCurrentDirectory() + @"\System\swrepubliccommando.exe");
            }
            catch (Exception)
            {
                MessageBox.Show("Failed to start SWRC - is the updater running from the correct folder?", "Error");
            }
        }
    }

    public enum UpdateAction
    {
        Add,
        Update,
        Delete,
        Unchanged
    }
}
