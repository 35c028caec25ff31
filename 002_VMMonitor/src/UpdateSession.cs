/*
 * Runs one update attempt inside a WPF dispatcher loop. In background mode it first ties itself to
 * the desktop process named by an environment variable; it then checks for a newer release,
 * honours a per-version retry cooldown, shows a progress window, downloads and rechecks the
 * installer, stops the desktop process and runs msiexec. Its fields are shared between Work and
 * the callbacks for the owner's exit and for setup's stop and show events, all marshalled onto the
 * dispatcher thread. Each attempt ends by writing a result record to the desktop profile and, when
 * conditions allow, restarting the desktop program.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Threading;

namespace VMMonitor
{
    internal sealed class UpdateSession
    {
        readonly string root;
        /// <summary>
        /// Request id echoed into the result record.
        /// </summary>
        readonly string request;
        readonly bool background;
        /// <summary>
        /// Setup's stop event; Work checks it once more before restarting the desktop program.
        /// </summary>
        EventWaitHandle setupSignal;
        /// <summary>
        /// True when the desktop program should come back in the tray; StopOwner and the show event
        /// update it.
        /// </summary>
        bool tray;
        /// <summary>
        /// Set while this session is closing the owner itself, so the Exited handler does not treat
        /// that exit as the owner leaving.
        /// </summary>
        bool stoppedOwner;
        bool setupStop;
        bool restartRequired;
        bool ownerLeft;
        TransferProgress window;
        Process owner;
        CancellationTokenSource cancel;
        string release = "";
        /// <summary>
        /// Stays "failed" unless Work sets "deferred", "current" or "installed".
        /// </summary>
        string result = "failed";

        [DllImport("user32.dll")]
        private static extern bool IsIconic(IntPtr hwnd);

        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr hwnd);

        private static long Now { get { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); } }

        /// <summary>
        /// Records the release last attempted and when it may be tried again.
        /// </summary>
        private string Attempt { get { return Path.Combine(Edition.DesktopProfile, "launcher-attempt.json"); } }

        private string Result { get { return Path.Combine(Edition.DesktopProfile, "launcher-result.json"); } }

        internal UpdateSession(string root, bool background, bool tray)
        {
            this.root = root;
            this.background = background;
            this.tray = tray;
            request = Program.RequestId("VMMON_LAUNCH_REQUEST");
        }

        /// <summary>
        /// Writes JSON to a uniquely named staged file beside the target, then replaces the
        /// existing file or moves the staged file into place when none exists; the staged file is
        /// removed on every exit.
        /// </summary>
        private static void Write(string path, object record)
        {
            string staged = path + "." + Guid.NewGuid().ToString("N") + ".part";
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(staged, new JavaScriptSerializer().Serialize(record));
                if (File.Exists(path))
                {
                    File.Replace(staged, path, null);
                    return;
                }
                File.Move(staged, path);
            }
            finally { UpdatePackage.RemoveTemporary(staged); }
        }

        /// <summary>
        /// Runs an action and swallows any exception, for bookkeeping that must not change the
        /// outcome.
        /// </summary>
        private static void Try(Action action)
        { try { action(); } catch (Exception) { } }

        /// <summary>
        /// True only when the attempt record is for the current release and its retry time lies in
        /// the future but no more than 21600 seconds (6 hours) ahead. With Now at 1000, a retry_at
        /// of 1600 blocks the attempt, while 30000 lies beyond 22600 and is ignored.
        /// </summary>
        private bool InCooldown()
        {
            if (!File.Exists(Attempt)) return false;
            Dictionary<string, object> d = Data.Parse(File.ReadAllText(Attempt));
            long retryAt;
            return Data.L(d, "version", "") == release && long.TryParse(Data.L(d, "retry_at", ""), out retryAt) &&
                retryAt > Now && !(retryAt > Now + 21600L);
        }

        /// <summary>
        /// Sets the cooldown for the current release to Now plus seconds.
        /// </summary>
        private void Remember(int seconds)
        {
            Write(Attempt, new { version = release, retry_at = Now + seconds });
        }

        /// <summary>
        /// Finds the desktop process named by VMMON_LAUNCH_OWNER_PID and accepts it only if it is
        /// still running and its executable is VMMonitor.exe under root, compared
        /// case-insensitively; a vanished, exited or inaccessible process gives false.
        /// </summary>
        private bool FindOwner()
        {
            int id;
            if (!int.TryParse(Environment.GetEnvironmentVariable("VMMON_LAUNCH_OWNER_PID"), out id) || id <= 0) return false;
            try
            {
                owner = Process.GetProcessById(id);
                // Reading Handle makes the Process object open and hold a handle to the process
                // now.
                _ = owner.Handle;
                return !owner.HasExited && string.Equals(Path.GetFullPath(owner.MainModule.FileName), Path.Combine(root, "VMMonitor.exe"), StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception exception) when (exception is ArgumentException || exception is InvalidOperationException || exception is Win32Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// In foreground mode nothing is stopped, and the result only says whether no desktop
        /// instance is running. In background mode it notes whether the owner should return in the
        /// tray, signals its exit event, and polls every 70 ms for up to 20 seconds.
        /// </summary>
        private async Task<bool> StopOwner(CancellationToken token)
        {
            if (!background) return !Program.DesktopRunning();
            if (owner == null || owner.HasExited) return false;
            owner.Refresh();
            IntPtr handle = owner.MainWindowHandle;
            // Restart in the tray when there is no main window, or it is minimised or hidden, or
            // its title is not "VM Monitor".
            tray = handle == IntPtr.Zero || IsIconic(handle) || !IsWindowVisible(handle) || owner.MainWindowTitle != "VM Monitor";
            token.ThrowIfCancellationRequested();
            // Set before signalling so the Exited handler, which may run as soon as the owner
            // quits, sees an exit this session asked for; cleared again if the signal fails.
            stoppedOwner = true;
            if (!Program.Signal(Edition.EventName("Exit." + owner.Id.ToString())))
            {
                stoppedOwner = false;
                return false;
            }
            Stopwatch timer = Stopwatch.StartNew();
            while (!owner.HasExited)
            {
                token.ThrowIfCancellationRequested();
                if (timer.ElapsedMilliseconds > 20000) throw new TimeoutException("VM Monitor ещё завершает работу.");
                await Task.Delay(70, token);
            }
            return !Program.DesktopRunning();
        }

        /// <summary>
        /// Runs msiexec with a passive UI, restart suppressed and VMHELPERUPDATE=1, and waits on a
        /// pool thread so the dispatcher keeps pumping; the exit code is read before the process is
        /// disposed.
        /// </summary>
        private static async Task<int> Install(string file)
        {
            string installer = Path.Combine(Environment.SystemDirectory, "msiexec.exe");
            string arguments = "/i \"" + file + "\" /passive /norestart REBOOT=ReallySuppress VMHELPERUPDATE=1";
            using (Process process = Process.Start(new ProcessStartInfo(installer, arguments) { UseShellExecute = false, WorkingDirectory = Path.GetTempPath() }))
            {
                if (process == null) throw new IOException("Не удалось запустить Windows Installer.");
                return await Task.Run(() =>
                {
                    process.WaitForExit();
                    return process.ExitCode;
                });
            }
        }

        /// <summary>
        /// Background sessions use the full check with 10 seconds per origin; interactive ones use
        /// the startup check and stop waiting after 3.5 seconds in total.
        /// </summary>
        private async Task<UpdatePackage> Check(CancellationToken token)
        {
            if (background) return await UpdatePackage.Check(token);
            using (CancellationTokenSource quick = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                quick.CancelAfter(TimeSpan.FromMilliseconds(3500));
                Task<UpdatePackage> check = Task.Run(() => UpdatePackage.CheckAtStartup(quick.Token));
                if (await Task.WhenAny(check, Task.Delay(3500, token)) != check)
                {
                    quick.Cancel();
                    // Observes the abandoned task's exception so a late fault is not left
                    // unobserved.
                    check.ContinueWith(t => { _ = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
                    // A stop by setup ends the wait too, and is a cancellation, not a timeout.
                    token.ThrowIfCancellationRequested();
                    throw new TimeoutException("Сервер обновлений не ответил вовремя.");
                }
                return await check;
            }
        }

        /// <summary>
        /// Drives the whole attempt and leaves result set: "deferred" when the owner is missing or
        /// leaves, the cooldown applies, the desktop cannot be stopped, another install is running,
        /// or the attempt is cancelled; "current" when nothing newer exists; "installed" after a
        /// verified install; "failed" otherwise.
        /// </summary>
        private async Task Work()
        {
            string file = null;
            bool installStarted = false;
            try
            {
                if (background && !FindOwner())
                {
                    result = "deferred";
                    return;
                }
                if (owner != null)
                {
                    Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
                    // Exited fires off the UI thread, so the handler is posted to the dispatcher;
                    // an exit this session did not request cancels the attempt.
                    owner.Exited += (s, e) => dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (!stoppedOwner)
                        {
                            ownerLeft = true;
                            cancel.Cancel();
                        }
                    }));
                    owner.EnableRaisingEvents = true;
                }
                UpdatePackage package = await Check(cancel.Token);
                if (package == null)
                {
                    result = "current";
                    return;
                }
                release = package.Version;
                // A release still in cooldown is not retried, and a background owner that quit in
                // the meantime defers the attempt.
                if (InCooldown() || background && owner.HasExited)
                {
                    result = "deferred";
                    return;
                }
                window = new TransferProgress(package, cancel);
                // The window takes focus only in an interactive session that is not returning to
                // the tray.
                window.ShowActivated = !background && !tray;
                window.Show();
                // Progress captures the dispatcher's context, so Report runs on the UI thread.
                file = await package.DownloadVerified(new Progress<UpdateTransfer>(p => window?.Report(p)), cancel.Token);
                cancel.Token.ThrowIfCancellationRequested();
                // The installer stays open with FileShare.Read until msiexec ends, so no other
                // handle may open it for writing between this recheck and the install.
                using (FileStream seal = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    using (SHA256 digest = SHA256.Create())
                    {
                        // A second check of size and SHA-256 against the manifest before msiexec
                        // gets the file; hashing runs on a pool thread.
                        if (seal.Length != package.Size || !(await Task.Run(() => digest.ComputeHash(seal))).SequenceEqual(package.Digest))
                            throw new InvalidDataException("Проверка файла обновления не пройдена.");
                    }
                    cancel.Token.ThrowIfCancellationRequested();
                    // Named event that is set only while msiexec runs and is reset in the finally
                    // block.
                    using (EventWaitHandle installing = new EventWaitHandle(false, EventResetMode.ManualReset, Program.SignalName("Installing")))
                    {
                        if (!await StopOwner(cancel.Token))
                        {
                            result = "deferred";
                            return;
                        }
                        cancel.Token.ThrowIfCancellationRequested();
                        window.Installing();
                        // A 6-hour cooldown is recorded before msiexec starts, so an attempt that
                        // dies during install is not repeated at once; success deletes the record.
                        Remember(21600);
                        installing.Set();
                        try
                        {
                            installStarted = true;
                            int code = await Install(file);
                            // 1618 means another Windows Installer operation is in progress, so
                            // the attempt is retried after 40 seconds.
                            if (code == 1618)
                            {
                                Remember(40);
                                result = "deferred";
                                return;
                            }
                            // 0 is success, and 3010 is success with a restart required.
                            if (code == 0 || code == 3010)
                            {
                                restartRequired = code == 3010;
                                Version expected = new Version(release);
                                Version installed = AssemblyName.GetAssemblyName(Path.Combine(root, "VMMonitor.exe")).Version;
                                // The installed file's revision is ignored; an older file version
                                // means msiexec reported success without the new build in place.
                                if (new Version(installed.Major, installed.Minor, installed.Build) < expected)
                                    throw new InvalidDataException("Windows ещё не активировала новую версию программы.");
                                UpdatePackage.RemoveTemporary(Attempt);
                                result = "installed";
                                return;
                            }
                            throw new IOException("Windows Installer вернул " + code.ToString() + ".");
                        }
                        finally { installing.Reset(); }
                    }
                }
            }
            catch (OperationCanceledException) when (cancel.IsCancellationRequested)
            {
                // Cancellation always defers.
                result = "deferred";
                // A stop by setup or the owner's exit sets no cooldown; other cancellations wait
                // 10 minutes.
                if (!setupStop && !ownerLeft && release.Length > 0)
                    Try(() => Remember(600));
            }
            catch (Exception error)
            {
                result = "failed";
                // Once msiexec has started, the 6-hour record stays; before that, signature or
                // data errors wait 10 minutes and other errors 40 seconds.
                if (!installStarted && release.Length > 0)
                    Try(() => Remember(error is CryptographicException || error is InvalidDataException ? 600 : 40));
            }
            finally
            {
                // Deletes the downloaded installer whatever the outcome.
                if (file != null) UpdatePackage.RemoveTemporary(file);
                window?.Finish();
                // Result record for setup, tagged with the request id.
                Try(() => Write(Result, new { request = request, status = result, version = release, at = Now, restart_required = restartRequired }));
                // The desktop program restarts unless setup is stopping, and in background mode
                // only if this session closed it; Program.CanMaintain must also allow it.
                if (!setupStop && !setupSignal.WaitOne(0) && (!background || stoppedOwner) && Program.CanMaintain(root))
                    Try(() => Program.StartDesktop(root, tray));
                owner?.Dispose();
            }
        }

        /// <summary>
        /// Hosts Work on a new WPF application's dispatcher and returns 1 only when the result is
        /// "failed". Setup's stop event is handled once and cancels the attempt; the show event is
        /// handled each time it fires, restoring the window and dropping the tray restart.
        /// </summary>
        internal int Run(EventWaitHandle stop, EventWaitHandle show)
        {
            setupSignal = stop;
            Application app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            using (cancel = new CancellationTokenSource())
            {
                RegisteredWaitHandle stopWait = ThreadPool.RegisterWaitForSingleObject(stop, (s, t) => app.Dispatcher.BeginInvoke(new Action(() =>
                {
                    setupStop = true;
                    cancel.Cancel();
                })), null, -1, true);
                RegisteredWaitHandle showWait = ThreadPool.RegisterWaitForSingleObject(show, (s, t) => app.Dispatcher.BeginInvoke(new Action(() =>
                {
                    tray = false;
                    if (window != null)
                    {
                        window.WindowState = WindowState.Normal;
                        window.Activate();
                    }
                })), null, -1, false);
                // Queued before app.Run, so Work starts once the dispatcher begins pumping and
                // shuts the application down when it finishes.
                app.Dispatcher.BeginInvoke(new Action(async () =>
                {
                    try { await Work(); }
                    finally { app.Shutdown(); }
                }));
                try { app.Run(); }
                finally
                {
                    // The waits are unregistered before cancel is disposed at the end of the using
                    // block.
                    stopWait.Unregister(null);
                    showWait.Unregister(null);
                }
            }
            return result == "failed" ? 1 : 0;
        }
    }
}
