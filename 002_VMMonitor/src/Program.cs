/*
 * Starts the VM Monitor desktop, or runs a private update helper before it, and coordinates every
 * running copy through named events, named mutexes and a small shared memory block. Main reads the
 * flags and picks one of four paths: stop a helper for setup, run as the helper, start the desktop
 * only, or dispatch. Dispatch copies this executable into a per-user cache folder named after its
 * SHA-256 hash. It starts that copy with the install root and a one-time request id in environment
 * variables, then waits briefly for the copy's ready event. Worker checks that environment and its
 * own cache location, takes a single-instance gate, publishes its Busy, Stop and Show events and
 * its process id, and hands control to UpdateSession. TransferProgress is the WPF window that
 * shows download, verification and install progress and turns the close button into cancel or
 * minimize.
 */
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace VMMonitor
{
    internal static class Program
    {
        /// <summary>
        /// Both the installed launcher and each cached helper copy use this filename; ActiveWorker
        /// and RemoveOldWorkers match on it.
        /// </summary>
        internal const string Name = "VMMonitorLauncher.exe";
        /// <summary>
        /// Dispatch uses these two variables to pass the install root and request id to the helper;
        /// StartDesktop strips them again.
        /// </summary>
        private const string RootVariable = "VMMON_LAUNCH_INSTALL";
        private const string ReadyVariable = "VMMON_LAUNCH_READY";
        /// <summary>
        /// Holds one subfolder per helper hash, so a helper's full path is Cache\&lt;64 hex
        /// digits&gt;\Name.
        /// </summary>
        private static string Cache =>
            Path.Combine(Edition.DesktopProfile, "updates", "launcher");

        /// <summary>
        /// The install counts as owned only if the installer's per-user InstallFolder value names
        /// the same folder as root. Both paths are made absolute and lose trailing backslashes, and
        /// case is ignored, so "C:\Apps\VMM\" matches "c:\apps\vmm". A missing key or an empty
        /// value gives false.
        /// </summary>
        private static bool IsOwnedInstallation(string root)
        {
            using (RegistryKey hive = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser,
                RegistryView.Registry64))
            using (RegistryKey key = hive.OpenSubKey(@"Software\DalvoVia\VMMonitor\Installer"))
            {
                string folder = key?.GetValue("InstallFolder") as string;
                return !string.IsNullOrWhiteSpace(folder) &&
                    Path.GetFullPath(folder).TrimEnd('\\').Equals(
                    Path.GetFullPath(root).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
            }
        }

        // Test media deliberately has no installed files or settings.  A
        // no-op workflow fixture must then prove only the launcher gate,
        // without downloading or touching a desktop.
        internal static bool CanMaintain(string root)
        {
            // Fixture or skip-update editions never reach the registry check and never maintain
            // anything.
            return !FixtureDisabled() && IsOwnedInstallation(root);
        }

        internal static string Self =>
            Assembly.GetExecutingAssembly().Location;

        /// <summary>
        /// The "Launcher" prefix keeps these channels apart from the desktop's own "Show" and
        /// "Desktop" names built by Edition.EventName.
        /// </summary>
        internal static string SignalName(string name)
        {
            return Edition.EventName("Launcher" + name);
        }

        /// <summary>
        /// This only opens an existing event and never creates one, so signalling a channel nobody
        /// listens to just returns false.
        /// </summary>
        internal static bool Signal(string channel)
        {
            EventWaitHandle handle;
            if (!EventWaitHandle.TryOpenExisting(channel, out handle)) return false;
            using (handle)
                return handle.Set();
        }

        /// <summary>
        /// This is a zero-timeout probe. The Busy event is manual-reset, so probing it leaves it
        /// set.
        /// </summary>
        internal static bool IsSet(string channel)
        {
            EventWaitHandle handle;
            if (!EventWaitHandle.TryOpenExisting(channel, out handle)) return false;
            using (handle)
                return handle.WaitOne(0);
        }

        /// <summary>
        /// Only the mutex's existence is tested, not its ownership; the opened handle is released
        /// at once.
        /// </summary>
        internal static bool DesktopRunning()
        {
            Mutex mutex;
            if (!Mutex.TryOpenExisting(Edition.EventName("Desktop"), out mutex))
                return false;
            mutex.Dispose();
            return true;
        }

        // The desktop does not know whether its launcher already launched it
        // (automatic startup).  An existing mutex is therefore the universal
        // duplicate gate.
        internal static void StartDesktop(string root, bool tray)
        {
            // If a desktop already holds its mutex, an interactive start only asks it to show
            // itself; a tray start does nothing.
            if (DesktopRunning())
            {
                if (!tray) Signal(Edition.EventName("Show"));
                return;
            }
            string path = Path.Combine(root, "VMMonitor.exe");
            // A missing desktop executable is not an error here; the call silently returns.
            if (!File.Exists(path)) return;
            // The flag tells the desktop that a launcher started it, and --tray is added for tray
            // starts.
            ProcessStartInfo value = new ProcessStartInfo(path, "--from-launcher" + (tray ? " --tray" : ""))
            { UseShellExecute = false, WorkingDirectory = root };
            // A child must not inherit this launcher's private rendezvous.
            foreach (string item in new[] { RootVariable, ReadyVariable,
                "VMMON_LAUNCH_REQUEST", "VMMON_LAUNCH_OWNER_PID" })
                value.EnvironmentVariables.Remove(item);
            // The process handle is disposed at once; the launcher never waits for the desktop.
            using (Process.Start(value)) { }
        }

        /// <summary>
        /// The id is accepted only as 32 hex digits with no separators and is normalized to
        /// lowercase. Anything else, including an unset variable, becomes the empty string, which
        /// Worker rejects.
        /// </summary>
        internal static string RequestId(string variable)
        {
            Guid value;
            string id = Environment.GetEnvironmentVariable(variable);
            return Guid.TryParseExact(id, "N", out value) ? value.ToString("N") : "";
        }

        // The helper keeps its original name for the named events, but a copy
        // is placed in a folder named after its hash.  That lets a different
        // version launch from the private cache without replacing a loaded
        // instance of itself.
        private static string Hash(string file)
        {
            // The hash is lowercase hex with no dashes, always 64 characters, which is the
            // folder-name shape RemoveOldWorkers looks for.
            using (FileStream stream = File.OpenRead(file))
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }

        private static string WorkerPath(string hash)
        {
            return Path.Combine(Cache, hash, Name);
        }

        // Replace is atomic and also ensures two starters cannot tear a shared
        // private cache while another instance is copying into it.
        private static void CacheFile(string source, string target, string hash)
        {
            // A target that is a reparse point is refused instead of being read or overwritten.
            string folder = Path.GetDirectoryName(target);
            if (File.Exists(target) && (File.GetAttributes(target) &
                FileAttributes.ReparsePoint) != 0) throw new InvalidDataException(
                    "Некорректный файл в кеше обновлений.");
            // A target whose contents already match is left alone, so repeated launches copy
            // nothing.
            if (File.Exists(target) && Hash(target) == hash) return;
            // The staging file sits in the target's own folder, so Replace or Move stays on one
            // volume.
            string staged = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".part");
            try
            {
                File.Copy(source, staged);
                try
                {
                    // If Replace or Move fails but the target now has the expected hash, the
                    // IOException is swallowed as a lost race.
                    if (File.Exists(target))
                        File.Replace(staged, target, null);
                    else
                        File.Move(staged, target);
                }
                // Another instance may win a race to create the same hash.
                catch (IOException) when (File.Exists(target) && Hash(target) == hash)
                {
                }
            }
            finally
            {
                // If another instance already published this hash, its path
                // is the same, but the staged copy of our file remains.
                UpdatePackage.RemoveTemporary(staged);
            }
            // Every success path ends with this check, so a target with other contents always
            // throws.
            if (Hash(target) != hash) throw new InvalidDataException(
                "Копия помощника обновлений повреждена.");
        }

        /// <summary>
        /// This walks from path up to the drive root and fails if any level is missing or is a
        /// reparse point.
        /// </summary>
        private static bool OrdinaryTree(string path)
        {
            for (DirectoryInfo item = new DirectoryInfo(path); item != null; item = item.Parent)
                if (!item.Exists || (item.Attributes & FileAttributes.ReparsePoint) != 0)
                    return false;
            return true;
        }

        /// <summary>
        /// Returns the path of a cached copy of this executable, plus its .config when one exists.
        /// </summary>
        private static string WorkerCopy()
        {
            string hash = Hash(Self);
            string target = WorkerPath(hash);
            // The folder is created first, so the tree check below covers the new folder and all
            // its ancestors.
            DirectoryInfo folder = Directory.CreateDirectory(Path.GetDirectoryName(target));
            if (!OrdinaryTree(folder.FullName)) throw new InvalidDataException(
                "Недоступен каталог помощника обновлений.");
            CacheFile(Self, target, hash);
            // Keep the config with the copied exe.
            if (File.Exists(Self + ".config"))
                CacheFile(Self + ".config", target + ".config", Hash(Self + ".config"));
            return target;
        }

        // Older helper copies are pruned; the current one is kept.
        private static void RemoveOldWorkers(string current)
        {
            // Only subfolders with 64-hex-digit names, other than the current hash, in an ordinary
            // tree are touched. Only the two known files are deleted. The folder itself goes only
            // if nothing else remains in it, so unknown files keep it alive.
            DirectoryInfo root = new DirectoryInfo(Cache);
            foreach (DirectoryInfo folder in root.EnumerateDirectories())
            {
                if (folder.Name == current || folder.Name.Length != 64 ||
                    !folder.Name.All(Uri.IsHexDigit) || !OrdinaryTree(folder.FullName)) continue;
                foreach (string file in new[] { Name, "VMMonitorLauncher.exe.config" })
                {
                    FileInfo value = new FileInfo(Path.Combine(folder.FullName, file));
                    // Deleting an old reparse point could delete its target.
                    if (value.Exists && (value.Attributes & FileAttributes.ReparsePoint) == 0)
                        UpdatePackage.RemoveTemporary(value.FullName);
                }
                // Listing the folder again after deleting catches leftovers such as other files.
                if (!folder.EnumerateFileSystemInfos().Any())
                    folder.Delete();
            }
        }

        private static bool FixtureDisabled()
        {
            // Either edition switch turns off all maintenance.
            return Edition.IsFixture || Edition.SkipUpdate;
        }

        /// <summary>
        /// The gates run in order: a running desktop, an unowned install, then an active helper.
        /// Only when all three pass does a new helper start.
        /// </summary>
        private static int Dispatch(string root, bool background, bool tray)
        {
            // Background starts skip the running-desktop check, so automatic startup can still
            // maintain while the desktop is open.
            if (!background && DesktopRunning())
            {
                if (!tray) Signal(Edition.EventName("Show"));
                return 0;
            }
            // Without maintenance, an interactive start goes straight to the desktop and a
            // background start does nothing.
            if (!CanMaintain(root))
            {
                if (!background) StartDesktop(root, tray);
                return 0;
            }
            // Busy is set by a helper for its whole run, in Worker.
            if (IsSet(SignalName("Busy")))
            {
                // Clicking the shortcut while an automatic launcher is
                // running must open the visible request.
                if (!background && !tray) Signal(SignalName("Show"));
                return 0;
            }
            // A fresh id gives each launch its own ready event, so one helper's signal cannot
            // release another launch's wait.
            string request = Guid.NewGuid().ToString("N");
            // The event must exist before the helper starts, because the helper's Signal only
            // opens existing events.
            using (EventWaitHandle ready = new EventWaitHandle(false,
                EventResetMode.ManualReset, SignalName("Ready" + request)))
            {
                // Failures inside WorkerCopy throw out to Main, which then starts the desktop for
                // interactive launches.
                ProcessStartInfo value = new ProcessStartInfo(WorkerCopy(),
                    "--worker" + (background ? " --background" : "") + (tray ? " --tray" : ""))
                { UseShellExecute = false, WorkingDirectory = Path.GetTempPath() };
                value.EnvironmentVariables[RootVariable] = root;
                value.EnvironmentVariables[ReadyVariable] = request;
                using (Process helper = Process.Start(value))
                {
                    if (helper == null) throw new IOException("Не удалось запустить помощник.");
                    // Bound startup in case the helper never reaches the
                    // named ready event.
                    Stopwatch readyWait = Stopwatch.StartNew();
                    // This polls every 40 ms, so a dead helper is noticed quickly. The wait gives
                    // up after about 4.5 seconds plus one 40 ms slice.
                    while (!ready.WaitOne(40))
                    {
                        if (helper.HasExited)
                            throw new IOException("Помощник завершился до запуска.");
                        if (readyWait.ElapsedMilliseconds >= 4500)
                            throw new TimeoutException("Помощник не ответил вовремя.");
                    }
                }
            }
            return 0;
        }

        // The active helper is the executable hosting the producer of the
        // named events.  Its exact filename and cache folder are checked.
        private static Process ActiveWorker()
        {
            try
            {
                using (MemoryMappedFile file = MemoryMappedFile.OpenExisting(
                    SignalName("WorkerPid"), MemoryMappedFileRights.Read))
                using (MemoryMappedViewAccessor view = file.CreateViewAccessor(
                    0, 4, MemoryMappedFileAccess.Read))
                {
                    // The shared block holds only the helper's process id as a 4-byte integer
                    // written by Worker.
                    Process process = Process.GetProcessById(view.ReadInt32(0));
                    try
                    {
                        // Reading MainModule of a process we cannot inspect throws Win32Exception,
                        // which the outer filter turns into null.
                        string executable = process.MainModule.FileName;
                        DirectoryInfo folder = Directory.GetParent(executable);
                        // The match requires Cache\<folder>\Name, so a reused process id belonging
                        // to another program is rejected. The comparison is on strings and ignores
                        // case.
                        if (Path.GetFileName(executable).Equals(Name, StringComparison.OrdinalIgnoreCase) &&
                            folder.Parent.FullName.Equals(Cache, StringComparison.OrdinalIgnoreCase))
                            return process;
                    }
                    catch
                    {
                        // The process is disposed before the exception goes on to the outer
                        // filter.
                        process.Dispose();
                        throw;
                    }
                    // A process that does not match is released, and the method returns null.
                    process.Dispose();
                }
            }
            catch (Exception ex) when (ex is FileNotFoundException ||
                ex is ArgumentException || ex is InvalidOperationException ||
                ex is Win32Exception) { }
            return null;
        }

        // Installer and uninstaller ask the running helper to stop and wait
        // until it has exited or has started installing.
        private static int StopForSetup(bool uninstall)
        {
            // Setup needs nothing more if a helper has already begun installing; uninstall still
            // stops it.
            if (!uninstall && IsSet(SignalName("Installing"))) return 0;
            using (Process worker = ActiveWorker())
            {
                // Stop is signalled even when no helper process was identified, in case a helper
                // owns the event but has not published its id.
                Signal(SignalName("Stop"));
                Stopwatch wait = Stopwatch.StartNew();
                // The wait ends when Installing is set, or when the known helper exits, or, with
                // no known process, when Busy clears. After 15 seconds the result is 1.
                while (!IsSet(SignalName("Installing")) &&
                    (worker != null ? !worker.HasExited : IsSet(SignalName("Busy"))))
                {
                    if (wait.ElapsedMilliseconds > 15000) return 1;
                    Thread.Sleep(50);
                }
                return 0;
            }
        }

        private static int Worker(bool background, bool tray)
        {
            // Return code 2 covers every rejected environment or location, before any named object
            // is created.
            string request = RequestId(ReadyVariable);
            string root = Environment.GetEnvironmentVariable(RootVariable);
            if (request.Length == 0 || string.IsNullOrWhiteSpace(root) ||
                !Path.IsPathRooted(root)) return 2;
            root = Path.GetFullPath(root);
            string launcher = Path.Combine(root, Name);
            string target = Path.Combine(root, "VMMonitor.exe");
            if (!File.Exists(launcher) || !File.Exists(target) ||
                !CanMaintain(root)) return 2;
            // The helper only runs from the cache path named after the hash
            // of the installed launcher, with matching contents.
            string hash = Hash(launcher);
            // The helper runs only as Cache\<hash of installed launcher>\Name with identical
            // contents. A stale or foreign copy therefore exits instead of updating.
            if (!Self.Equals(WorkerPath(hash), StringComparison.OrdinalIgnoreCase) ||
                Hash(Self) != hash) return 2;
            // The Gate mutex allows one helper at a time; WaitOne(0) never blocks.
            using (Mutex gate = new Mutex(false, SignalName("Gate")))
            {
                bool acquired;
                // An abandoned gate means the previous holder died without releasing it, and this
                // helper takes it over.
                try { acquired = gate.WaitOne(0); }
                catch (AbandonedMutexException) { acquired = true; }
                // A losing helper still signals ready so its Dispatch stops waiting, and it asks
                // the winner to show itself for interactive starts.
                if (!acquired)
                {
                    if (!tray && !background) Signal(SignalName("Show"));
                    Signal(SignalName("Ready" + request));
                    return 0;
                }
                // In the finally blocks, Busy is reset before the gate is released, so no new
                // helper can hold the gate while Busy still reads as set.
                try
                {
                    using (EventWaitHandle busy = new EventWaitHandle(false,
                        EventResetMode.ManualReset, SignalName("Busy")))
                    using (EventWaitHandle stop = new EventWaitHandle(false,
                        EventResetMode.ManualReset, SignalName("Stop")))
                    using (EventWaitHandle show = new EventWaitHandle(false,
                        EventResetMode.AutoReset, SignalName("Show")))
                    using (MemoryMappedFile owner = MemoryMappedFile.CreateOrOpen(
                        SignalName("WorkerPid"), 4))
                    using (MemoryMappedViewAccessor view = owner.CreateViewAccessor(
                        0, 4, MemoryMappedFileAccess.Write))
                    {
                        // This publishes the process id for ActiveWorker before anything can
                        // signal ready.
                        using (Process self = Process.GetCurrentProcess())
                            view.Write(0, self.Id);
                        // The shortcut's few-millisecond probe needs a
                        // rendezvous point independent of update progress.
                        busy.Set();
                        try
                        {
                            // Ready is sent only after Busy and the process id are published, so
                            // when Dispatch returns, later probes already see this helper.
                            Signal(SignalName("Ready" + request));
                            // Pruning is best effort; I/O or access errors never stop the update.
                            try { RemoveOldWorkers(hash); }
                            catch (IOException) { }
                            catch (UnauthorizedAccessException) { }
                            // UpdateSession's result becomes the helper's exit code. Stop and Show
                            // are the events other launchers signal.
                            return new UpdateSession(root, background, tray)
                                .Run(stop, show);
                        }
                        finally { busy.Reset(); }
                    }
                }
                finally { gate.ReleaseMutex(); }
            }
        }

        [STAThread]
        private static int Main(string[] args)
        {
            // Flags are matched anywhere in args by exact text, so their order does not matter.
            bool worker = Array.Exists(args, arg => arg == "--worker");
            bool tray = Array.Exists(args, arg => arg == "--tray");
            bool background = Array.Exists(args, arg => arg == "--background");
            string directory = Path.GetDirectoryName(Self);
            try
            {
                // The setup flags count only when they are the sole argument. Combined with
                // anything else, they fail the check below and return 2.
                if (args.SequenceEqual(new[] { "--exit-for-setup" }))
                    return StopForSetup(false);
                if (args.SequenceEqual(new[] { "--exit-for-uninstall" }))
                    return StopForSetup(true);
                // Any unknown argument ends the run with code 2 and no side effects.
                if (Array.Exists(args, arg => arg != "--worker" && arg != "--background" &&
                    arg != "--tray" && arg != "--launch-only")) return 2;
                if (worker) return Worker(background, tray);
                if (Array.Exists(args, arg => arg == "--launch-only"))
                {
                    StartDesktop(directory, tray);
                    return 0;
                }
                // With no flags, an interactive launch starts at Dispatch, which decides between
                // the desktop and a helper.
                return Dispatch(directory, background, tray);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException ||
                ex is Win32Exception || ex is InvalidOperationException ||
                ex is TimeoutException || ex is ArgumentException ||
                ex is CryptographicException || ex is InvalidDataException)
            {
                // After an expected failure, only interactive, non-helper, non-setup runs fall
                // back to starting the desktop. Any error in that fallback is swallowed.
                if (!worker && !background &&
                    !Array.Exists(args, arg => arg == "--exit-for-setup" ||
                        arg == "--exit-for-uninstall"))
                {
                    try { StartDesktop(directory, tray); }
                    catch (Exception) { }
                }
                // Exception types outside the filter are not caught here.
                return 1;
            }
        }
    }

    /// <summary>
    /// The progress window only ignores close requests until Finish is called.
    /// </summary>
    internal sealed class TransferProgress : Window
    {
        /// <summary>
        /// The caller owns this token source; closing the window during download or verification
        /// cancels it.
        /// </summary>
        private readonly CancellationTokenSource cancel;
        private readonly long size;
        private bool canClose;
        private bool installing;
        private readonly BlackHoleScene scene = new BlackHoleScene();
        private readonly TextBlock stage = new TextBlock { FontSize = 25,
            FontWeight = FontWeights.SemiBold, Foreground = Brushes.White };
        private readonly TextBlock count = new TextBlock { Foreground = Brushes.Gainsboro, FontSize = 14,
            Margin = new Thickness(0, 5, 0, 8) };
        private readonly ProgressBar bar = new ProgressBar { Height = 6, Minimum = 0, Maximum = 100,
            Foreground = Brushes.MediumAquamarine };

        /// <summary>
        /// The size is taken once from the package and later divides every byte count for the MiB
        /// text and the percentage.
        /// </summary>
        public TransferProgress(UpdatePackage package, CancellationTokenSource cancel)
        {
            this.cancel = cancel;
            size = package.Size;
            Title = "Обновление VM Monitor " + package.Version;
            // Never let this fixed window draw outside a small work area.
            Width = Math.Min(760, SystemParameters.WorkArea.Width);
            Height = Math.Min(480, SystemParameters.WorkArea.Height);
            MinWidth = Math.Min(380, Width);
            MinHeight = Math.Min(290, Height);
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = new SolidColorBrush(Color.FromRgb(9, 13, 17));
            Grid canvas = new Grid();
            canvas.Children.Add(scene);
            StackPanel content = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(24, 16, 24, 20) };
            content.Children.Add(stage);
            content.Children.Add(count);
            content.Children.Add(bar);
            LinearGradientBrush footerFade = new LinearGradientBrush(
                Colors.Transparent, Color.FromArgb(252, 8, 14, 19), 90);
            canvas.Children.Add(new Border { Background = footerFade, Height = 170,
                VerticalAlignment = VerticalAlignment.Bottom });
            canvas.Children.Add(content);
            Content = canvas;
            AutomationProperties.SetAutomationId(stage, "LauncherPhase");
            AutomationProperties.SetAutomationId(bar, "LauncherProgress");
            // Animation is re-evaluated whenever minimizing or hiding could change whether it is
            // seen.
            StateChanged += (s, e) => Motion();
            IsVisibleChanged += (s, e) => Motion();
            // The static event is unsubscribed in Closed; otherwise it would keep this window
            // reachable.
            SystemParameters.StaticPropertyChanged += SettingsChanged;
            Closing += (s, e) =>
            {
                // [X] during verification cancels the download.  During the
                // unrecoverable installer handoff, it is only minimized.
                if (!canClose) { e.Cancel = true;
                    if (!installing) cancel.Cancel();
                    else WindowState = WindowState.Minimized; }
            };
            Closed += (s, e) =>
            {
                SystemParameters.StaticPropertyChanged -= SettingsChanged;
                scene.Dispose();
            };
            // The labels start at zero bytes in the download stage.
            Report(new UpdateTransfer(false, 0));
        }

        private void SettingsChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // The setting change is posted to this window's dispatcher rather than handled in the
            // raising call.
            Dispatcher.InvokeAsync(Motion);
        }

        private void Motion()
        {
            // Motion is on only while the window is visible and not minimized. The second argument
            // is true under high contrast or when client-area animation is turned off.
            scene.SetMotion(IsVisible && WindowState != WindowState.Minimized,
                SystemParameters.HighContrast || !SystemParameters.ClientAreaAnimation);
        }

        public void Report(UpdateTransfer transfer)
        {
            // Late progress reports after the install handoff or after Finish do not overwrite the
            // install text.
            if (installing || canClose) return;
            stage.Text = transfer.Verifying ? "Проверяем установщик" : "Скачиваем обновление";
            // Bytes become MiB with one decimal, so 5242880 of 10485760 reads "5.0 из 10.0 МиБ".
            count.Text = (transfer.Bytes / 1048576.0).ToString("0.0") + " из " +
                (size / 1048576.0).ToString("0.0") + " МиБ";
            // The percentage is capped at 100 in case more bytes arrive than the package size.
            bar.Value = Math.Min(100, 100.0 * transfer.Bytes / size);
        }

        public void Installing()
        {
            // Setting this flag makes Report ignore updates and turns a close into a minimize.
            installing = true;
            stage.Text = "Устанавливаем обновление";
            count.Text = "После установки VM Monitor откроется снова.";
            bar.IsIndeterminate = true;
        }

        public void Finish()
        {
            // canClose must be set first, or the Closing handler would cancel this Close.
            canClose = true;
            Close();
        }
    }
}
