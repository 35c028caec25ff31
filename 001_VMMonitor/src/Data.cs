/*
 * Provides the desktop app's shared plumbing: helpers that read values out of JavaScriptSerializer
 * dictionaries, settings stored as marker files or as a per-user Run registry value, and version
 * constants. OwnerAgent launches the bundled agent executable on a loopback port, passes it a
 * random bearer secret through environment variables, and ties it to a ChildJob so that closing
 * the job handle ends the agent. It then sends GET or POST requests to the agent and turns
 * failures into InvalidOperationException. App keeps one instance per edition using a named mutex
 * and named events: a later instance either signals the running one or builds the tray menu and
 * the Dashboard. Look holds the colour palette and builders for styled WPF controls and their
 * entry animations.
 */
using Microsoft.Win32;
using QRCoder;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace VMMonitor
{
    internal static class Data
    {
        /// <summary>
        /// AutoStart, SetAutoStart and MigrateAutoStart all read or write the "VMMonitor" value
        /// under this per-user key.
        /// </summary>
        public const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// Empty graphs are shown only while a file with this name exists in DirectoryPath; when
        /// the file is absent they are skipped.
        /// </summary>
        internal const string ShowEmptyFile = "graphs-show-empty";

        /// <summary>
        /// In the fixture edition this file stands in for the registry value, so tests never touch
        /// the real Run key.
        /// </summary>
        private static string SimulatedAutoStart =>
            System.IO.Path.Combine(DirectoryPath, "autostart.fixture");

        /// <summary>
        /// Skipping is the default: it stays on until SetSkipEmptyGraphs(false) writes the marker
        /// file.
        /// </summary>
        internal static bool SkipEmptyGraphs =>
            !System.IO.File.Exists(System.IO.Path.Combine(DirectoryPath, ShowEmptyFile));

        internal static void SetSkipEmptyGraphs(bool enabled)
        {
            // Creating the directory first lets WriteAllText succeed on a fresh profile;
            // File.Delete does not throw for a missing file, so enabling twice is harmless.
            System.IO.Directory.CreateDirectory(DirectoryPath);
            string path = System.IO.Path.Combine(DirectoryPath, ShowEmptyFile);
            if (enabled) System.IO.File.Delete(path);
            else System.IO.File.WriteAllText(path, "");
        }

        /// <summary>
        /// Reads the value through L and then bool.TryParse, so a missing key, null or non-boolean
        /// text all give false. For example "True" gives true but "1" gives false.
        /// </summary>
        public static bool B(this Dictionary<string, object> j, string key) => bool.TryParse(j.L(key), out bool value) && value;

        /// <summary>
        /// Parses with the invariant culture and NumberStyles.Float, so "1.5" works under any user
        /// locale. "1,5" fails and returns missing, which defaults to NaN.
        /// </summary>
        public static double N(this Dictionary<string, object> j, string key, double missing = double.NaN) =>
            double.TryParse(j.L(key), NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ? value : missing;

        /// <summary>
        /// Never returns null. A null dictionary, a missing key or a non-enumerable value gives an
        /// empty list, and elements that are not dictionaries are dropped. A string value is
        /// enumerable but holds only chars, so it also gives an empty list.
        /// </summary>
        public static List<Dictionary<string, object>> Rows(this Dictionary<string, object> j, string key)
        {
            if (j != null && j.TryGetValue(key, out object value) && value is IEnumerable rows)
                return rows.OfType<Dictionary<string, object>>().ToList();
            return new List<Dictionary<string, object>>();
        }

        public static string Serialize(object data) => new JavaScriptSerializer().Serialize(data);

        public static bool AutoStart
        {
            get
            {
                // The fixture edition reports the marker file instead of reading the registry.
                if (Edition.IsFixture) return System.IO.File.Exists(SimulatedAutoStart);
                using RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey);
                // True whenever any "VMMonitor" value exists, whatever command it holds.
                return key?.GetValue("VMMonitor") != null;
            }
        }

        public static void SetAutoStart(bool enabled)
        {
            if (Edition.IsFixture)
            {
                System.IO.Directory.CreateDirectory(DirectoryPath);
                if (enabled) System.IO.File.WriteAllText(SimulatedAutoStart, "enabled");
                else if (System.IO.File.Exists(SimulatedAutoStart)) System.IO.File.Delete(SimulatedAutoStart);
                return;
            }
            using RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey);
            if (enabled)
            {
                // Points at the launcher when it exists on disk, otherwise at this assembly. The
                // path is quoted so spaces survive, and --tray makes the autostarted app open
                // hidden in the tray.
                string target = System.IO.File.Exists(LauncherClient.PathToLauncher)
                    ? LauncherClient.PathToLauncher
                    : typeof(App).Assembly.Location;
                key.SetValue("VMMonitor", $"\"{target}\" --tray");
            }
            else key.DeleteValue("VMMonitor", false);
        }

        /// <summary>
        /// Rewrites the Run entry to go through the launcher, but only when the launcher exists and
        /// the entry equals the direct form exactly, ignoring case. Custom entries are left
        /// unchanged, and registry access errors are swallowed so startup continues.
        /// </summary>
        internal static void MigrateAutoStart()
        {
            if (Edition.IsFixture || !System.IO.File.Exists(LauncherClient.PathToLauncher)) return;
            try
            {
                using RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey, true);
                // A missing key, a missing value or a non-string value all end the migration here.
                if (key?.GetValue("VMMonitor") is not string current) return;
                string direct = $"\"{typeof(App).Assembly.Location}\" --tray";
                if (string.Equals(current, direct, StringComparison.OrdinalIgnoreCase))
                    key.SetValue("VMMonitor", $"\"{LauncherClient.PathToLauncher}\" --tray");
            }
            catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or System.Security.SecurityException) { }
        }

        /// <summary>
        /// The cast truncates fractions, so an epoch of 12.9 becomes 12 seconds after the Unix
        /// epoch, converted to local time.
        /// </summary>
        public static DateTime LocalTime(double epoch)
        {
            return DateTimeOffset.FromUnixTimeSeconds((long)epoch).LocalDateTime;
        }

        public static string DirectoryPath => Edition.DesktopProfile;

        public static readonly string Version = typeof(Data).Assembly.GetName().Version.ToString(3);
        /// <summary>
        /// Needs exactly one AssemblyMetadata attribute with key "ReleaseCode" whose value is an
        /// integer. Single throws when there are none or several, and int.Parse throws on
        /// non-numbers. Because this is a static field initializer, such a failure surfaces as a
        /// TypeInitializationException on first use of Data.
        /// </summary>
        public static readonly int VersionCode = int.Parse(typeof(Data).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .Single(attribute => attribute.Key == "ReleaseCode").Value,
            CultureInfo.InvariantCulture);

        /// <summary>
        /// Nested JSON objects come back as dictionaries of the same shape, which is what Rows
        /// filters for.
        /// </summary>
        public static Dictionary<string, object> Parse(string json) =>
            new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);

        /// <summary>
        /// A null dictionary, a missing key or a null value all return fallback. Other values are
        /// converted with the invariant culture, so a double 1.5 becomes "1.5" and a bool becomes
        /// "True", which B can parse.
        /// </summary>
        public static string L(this Dictionary<string, object> value, string name, string fallback = "")
        {
            return value != null && value.TryGetValue(name, out object result) && result != null
                ? Convert.ToString(result, CultureInfo.InvariantCulture)
                : fallback;
        }
    }

    /// <summary>
    /// Owns one agent process together with the HTTP client and secret used to talk to it. Start
    /// must succeed before Request, and Dispose closes the job, which ends the agent.
    /// </summary>
    internal sealed class OwnerAgent : IDisposable
    {
        private Process process;
        private readonly HttpClient http;
        private readonly string secret;
        private readonly int port;
        /// <summary>
        /// Created with the agent object, so the ChildJob constructor's Win32Exception can escape
        /// the OwnerAgent constructor.
        /// </summary>
        private readonly ChildJob job = new ChildJob();

        public OwnerAgent()
        {
            // The port comes from the edition; the secret is new for each OwnerAgent and is reused
            // by every Start on it.
            port = Edition.ActiveOwnerPort;
            // 40 random bytes encode to a 56-character Base64 string (14 groups of 4).
            byte[] secretBytes = new byte[40];
            using (var random = System.Security.Cryptography.RandomNumberGenerator.Create()) random.GetBytes(secretBytes);
            secret = Convert.ToBase64String(secretBytes);
            // Proxies are bypassed so loopback traffic goes straight to the agent. Redirects are
            // off, and the client timeout is infinite because Request applies its own deadline to
            // each call.
            http = new HttpClient(new HttpClientHandler { UseProxy = false, AllowAutoRedirect = false, MaxConnectionsPerServer = 12 })
            {
                // The trailing slash makes relative paths such as "resources/gpu" resolve under
                // /desktop/.
                BaseAddress = new Uri($"http://127.0.0.1:{port}/desktop/"),
                Timeout = Timeout.InfiniteTimeSpan
            };
            // Every request carries the same secret that is handed to the agent as PCMON_TOKEN.
            http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", secret);
        }

        public void Start()
        {
            // Does nothing while the agent is alive; after it exits, a new process is started with
            // the same port and secret.
            if (process != null && !process.HasExited) return;
            string path = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "agent", "VMMonitorAgent.exe");
            if (!System.IO.File.Exists(path)) throw new System.IO.FileNotFoundException("Исполняемый файл агента отсутствует. Восстановите установку.");
            // Binds the port briefly to check it is free, and the finally block releases it before
            // the agent starts. If the port is taken, Start fails with an
            // InvalidOperationException.
            var portOwner = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, port);
            try { portOwner.Start(); }
            catch (System.Net.Sockets.SocketException) { throw new InvalidOperationException("Порт агента занят. Закройте другой экземпляр VM Monitor."); }
            finally { portOwner.Stop(); }
            var info = new ProcessStartInfo(path)
            {
                UseShellExecute = false, CreateNoWindow = true,
                WorkingDirectory = System.IO.Path.GetDirectoryName(path)
            };
            info.EnvironmentVariables["PCMON_PORT"] = port.ToString();
            info.EnvironmentVariables["PCMON_TOKEN"] = secret;
            info.EnvironmentVariables["PCMON_PARENT_PID"] = Process.GetCurrentProcess().Id.ToString();
            // The agent reads these four variables; Dashboard.HasConsent is passed as "1" or "0".
            info.EnvironmentVariables["PCMON_TREE_CONSENT"] = Dashboard.HasConsent ? "1" : "0";
            // The edition can add further settings to the start info before launch.
            Edition.ConfigureAgent(info);
            process = Process.Start(info);
            // If attaching to the job fails, the agent is killed so it cannot run outside the job,
            // and the error is rethrown.
            try { job.Attach(process); }
            catch { process.Kill(); throw; }
        }

        public async System.Threading.Tasks.Task<Dictionary<string, object>> Request(
            string path, object body = null, bool awaitLocalUac = false)
        {
            if (process == null || process.HasExited) throw new InvalidOperationException("Агент остановлен. Используйте кнопку повтора.");
            // Only a GPU request that may wait for a local UAC prompt gets 150 seconds; every
            // other call gets 30. An expired deadline cancels SendAsync with an
            // OperationCanceledException.
            TimeSpan timeout = TimeSpan.FromSeconds(awaitLocalUac && path == "resources/gpu" ? 150 : 30);
            using var deadline = new System.Threading.CancellationTokenSource(timeout);
            // A null body means GET; otherwise the body is serialized to JSON and POSTed.
            using var req = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, path);
            if (body != null) req.Content = new StringContent(Data.Serialize(body), Encoding.UTF8, "application/json");
            using var response = await http.SendAsync(req, deadline.Token);
            if (!response.IsSuccessStatusCode)
            {
                string explanation = null;
                // Uses the "detail" field of a JSON error body as the message. A body that cannot
                // be parsed falls back to the status code, so a bare 503 reports HTTP 503.
                try { explanation = Data.Parse(await response.Content.ReadAsStringAsync()).L("detail"); }
                catch (Exception ex) when (ex is InvalidOperationException or ArgumentException) { }
                throw new InvalidOperationException(string.IsNullOrWhiteSpace(explanation)
                    ? $"Агент вернул HTTP {(int)response.StatusCode}."
                    : explanation);
            }
            string raw = await response.Content.ReadAsStringAsync();
            // A success response with an empty or whitespace body returns an empty dictionary
            // rather than failing to parse.
            return string.IsNullOrWhiteSpace(raw) ? new Dictionary<string, object>() : Data.Parse(raw);
        }

        public void Dispose()
        {
            // Closing the job handle ends the agent because the job carries the KillOnJobClose
            // flag.
            http.Dispose();
            job.Dispose();
            process?.Dispose();
        }
    }

    /// <summary>
    /// A Windows job object that kills the processes attached to it when its handle closes, so the
    /// agent cannot outlive the desktop.
    /// </summary>
    internal sealed class ChildJob : IDisposable
    {
        /// <summary>
        /// These named values are passed to SetInformationJobObject as the information class and
        /// the limit flag.
        /// </summary>
        private const int ExtendedLimitInformation = 9;
        private const uint KillOnJobClose = 0x2000;
        private readonly IntPtr handle;

        /// <summary>
        /// Sequential layout mirrors the native structure, so the field order and sizes must stay
        /// as they are; Marshal.SizeOf of the outer struct is passed as its length.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct BasicLimits
        {
            public long PerProcessUserTimeLimit, PerJobUserTimeLimit;
            public uint LimitFlags;
            public UIntPtr MinimumWorkingSetSize, MaximumWorkingSetSize;
            public uint ActiveProcessLimit;
            public UIntPtr Affinity;
            public uint PriorityClass, SchedulingClass;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct ExtendedLimits
        {
            public BasicLimits Basic;
            public ulong ReadOperationCount, WriteOperationCount, OtherOperationCount, ReadTransferCount, WriteTransferCount, OtherTransferCount;
            public UIntPtr ProcessMemoryLimit, JobMemoryLimit, PeakProcessMemoryUsed, PeakJobMemoryUsed;
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateJobObject(IntPtr attributes, string name);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetInformationJobObject(IntPtr job, int infoClass, ref ExtendedLimits info, int length);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        public ChildJob()
        {
            handle = CreateJobObject(IntPtr.Zero, null);
            if (handle == IntPtr.Zero) throw new System.ComponentModel.Win32Exception();
            // Only the kill-on-close flag is set; every other limit stays zero.
            var limits = new ExtendedLimits { Basic = new BasicLimits { LimitFlags = KillOnJobClose } };
            if (!SetInformationJobObject(handle, ExtendedLimitInformation, ref limits, Marshal.SizeOf(typeof(ExtendedLimits))))
            {
                // The exception is built before CloseHandle so that it records the failing call's
                // error code, not that of CloseHandle.
                var error = new System.ComponentModel.Win32Exception();
                CloseHandle(handle);
                throw error;
            }
        }

        public void Attach(Process process)
        {
            // Throws a Win32Exception when the process cannot be placed in the job;
            // OwnerAgent.Start kills the process in that case.
            if (!AssignProcessToJobObject(handle, process.Handle)) throw new System.ComponentModel.Win32Exception();
        }

        /// <summary>
        /// Closing the handle ends every process attached to this job.
        /// </summary>
        public void Dispose() => CloseHandle(handle);
    }

    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// The Desktop mutex marks the running instance; the events let other processes show it or
        /// make it exit.
        /// </summary>
        private System.Threading.Mutex mutex;
        private System.Threading.EventWaitHandle activate;
        private System.Threading.EventWaitHandle setupExit;
        private System.Threading.RegisteredWaitHandle setupRegistration;
        private System.Threading.EventWaitHandle instanceExit;
        private System.Threading.RegisteredWaitHandle instanceExitRegistration;
        private System.Threading.RegisteredWaitHandle registration;
        internal System.Windows.Forms.NotifyIcon Tray;
        private Dashboard dashboard;

        protected override void OnStartup(System.Windows.StartupEventArgs e)
        {
            base.OnStartup(e);
            // Setup mode: signals the running instance's Exit event, then waits up to 20 seconds
            // to acquire its Desktop mutex. A timeout exits with code 1. An abandoned mutex counts
            // as acquired. When no instance exists, opening the handles throws and setup mode
            // exits normally.
            if (e.Args.Length == 1 && e.Args[0] == "--exit-for-setup")
            {
                try
                {
                    using (var exit = System.Threading.EventWaitHandle.OpenExisting(Edition.EventName("Exit")))
                        exit.Set();
                    using (var owned = System.Threading.Mutex.OpenExisting(Edition.EventName("Desktop")))
                    {
                        try
                        {
                            if (!owned.WaitOne(TimeSpan.FromSeconds(20))) { Shutdown(1); return; }
                        }
                        catch (System.Threading.AbandonedMutexException) { }
                        owned.ReleaseMutex();
                    }
                }
                catch (System.Threading.WaitHandleCannotBeOpenedException) { }
                Shutdown();
                return;
            }
            if (e.Args.Length == 1 && e.Args[0] == "--remove-profile")
            {
                // Exit code 1 tells the caller that the profile could not be removed.
                try { ProfileCleanup.Remove(); Shutdown(); }
                catch (System.IO.IOException) { Shutdown(1); }
                catch (UnauthorizedAccessException) { Shutdown(1); }
                return;
            }
            // Unless started by the launcher, hands off to it when it is enabled and starts
            // successfully, passing --tray through.
            if (!e.Args.Contains("--from-launcher") && LauncherClient.Enabled && LauncherClient.TryStart(e.Args.Contains("--tray") ? "--tray" : ""))
            {
                Shutdown();
                return;
            }
            // Requests ownership on creation; created is false when another process already holds
            // the name, and this process then acts as a second instance.
            mutex = new System.Threading.Mutex(true, Edition.EventName("Desktop"), out bool created);
            activate = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.AutoReset, Edition.EventName("Show"));
            if (!created)
            {
                // A second instance asks the first to show its window, unless it was itself
                // started for the tray.
                if (!e.Args.Contains("--tray")) activate.Set();
                Shutdown();
                return;
            }
            Data.MigrateAutoStart();
            dashboard = new Dashboard();
            MainWindow = dashboard;
            // The activate event is auto-reset and the wait repeats, so every Set opens the window
            // once. The callback runs on the thread pool, so it is marshalled to the dispatcher.
            registration = System.Threading.ThreadPool.RegisterWaitForSingleObject(activate,
                (state, timedOut) => Dispatcher.BeginInvoke((Action)Open), null, -1, false);
            setupExit = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.AutoReset, Edition.EventName("Exit"));
            // Both exit waits fire only once; Shutdown is also marshalled to the UI thread.
            setupRegistration = System.Threading.ThreadPool.RegisterWaitForSingleObject(setupExit,
                (state, timedOut) => Dispatcher.BeginInvoke((Action)Shutdown), null, -1, true);
            // The event name includes the process id, so this particular instance can be told to
            // exit.
            using (var current = Process.GetCurrentProcess())
                instanceExit = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.AutoReset,
                    Edition.EventName("Exit." + current.Id));
            instanceExitRegistration = System.Threading.ThreadPool.RegisterWaitForSingleObject(instanceExit,
                (state, timedOut) => Dispatcher.BeginInvoke((Action)Shutdown), null, -1, true);

            var menu = new System.Windows.Forms.ContextMenuStrip();
            menu.Items.Add("Открыть VM Monitor", null, (_, args) => Open());
            // Tag holds the timer id captured when the menu opened; a failed cancel is reported as
            // a balloon instead of escaping the handler.
            var cancelTimer = menu.Items.Add("Отменить выключение компьютера", null, async (sender, args) =>
            {
                try { await dashboard.CancelPowerTimer((string)((System.Windows.Forms.ToolStripItem)sender).Tag); }
                catch (Exception ex) { Notify("VM Monitor", ex.Message); }
            });
            // The cancel item is visible only while the dashboard reports a power timer id.
            menu.Opening += (_, args) =>
            {
                cancelTimer.Tag = dashboard.PowerTimerId;
                cancelTimer.Visible = cancelTimer.Tag != null;
            };
            menu.Items.Add("Остановить управление", null, async (_, args) => await dashboard.StopControl());
            menu.Items.Add("Завершить VM Monitor", null, (_, args) => Shutdown());
            // The tray icon is taken from this process's own executable.
            Tray = new System.Windows.Forms.NotifyIcon
            {
                Icon = System.Drawing.Icon.ExtractAssociatedIcon(Process.GetCurrentProcess().MainModule.FileName),
                ContextMenuStrip = menu,
                Text = "VM Monitor",
                Visible = true
            };
            Tray.DoubleClick += (_, args) => Open();
            Tray.MouseMove += async (_, args) => await dashboard.RefreshTrayOnHover();
            Tray.BalloonTipClicked += (_, args) => Open();

            // With --tray the window starts hidden; Initialize runs in both cases, after Open.
            if (!e.Args.Contains("--tray")) Open();
            dashboard.Initialize();
        }

        /// <summary>
        /// Shows the window, restores it when minimized, brings it forward, and then lets the
        /// dashboard run its on-open check.
        /// </summary>
        internal void Open()
        {
            dashboard.Show();
            if (dashboard.WindowState == System.Windows.WindowState.Minimized) dashboard.WindowState = System.Windows.WindowState.Normal;
            dashboard.Activate();
            dashboard.CheckWhenOpened();
        }

        internal void Notify(string title, string text)
        {
            // Does nothing before the tray icon exists; the balloon's timeout is 4500 ms.
            Tray?.ShowBalloonTip(4500, title, text, System.Windows.Forms.ToolTipIcon.Info);
        }

        /// <summary>
        /// The dashboard finishes first, while the tray still exists. The icon is hidden before it
        /// is disposed, and the wait registrations are unregistered before the handles they watch
        /// are disposed.
        /// </summary>
        protected override void OnExit(System.Windows.ExitEventArgs e)
        {
            dashboard?.Finish();
            if (Tray != null) { Tray.Visible = false; Tray.Dispose(); }
            registration?.Unregister(null);
            setupRegistration?.Unregister(null);
            instanceExitRegistration?.Unregister(null);
            instanceExit?.Dispose();
            setupExit?.Dispose();
            activate?.Dispose();
            mutex?.Dispose();
            base.OnExit(e);
        }
    }

    /// <summary>
    /// Shared palette as hex strings, plus factories for frozen brushes, text, buttons and card
    /// borders.
    /// </summary>
    internal static class Look
    {
        public const string Paper = "#eff7f3";
        public const string Muted = "#9cabba";
        public const string Mint = "#70e5ad";
        public const string Blue = "#82c8f3";
        public const string Gold = "#eaba75";
        public const string Red = "#ffa49b";
        public const string Card = "#17212a";
        public const string Base = "#0d1319";

        [DllImport("dwmapi.dll", PreserveSig = true)]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int val, int size);

        /// <summary>
        /// Builds a new brush on each call and freezes it so it is read-only and can be shared
        /// between controls. A string that is not a valid colour makes the converter throw.
        /// </summary>
        public static System.Windows.Media.SolidColorBrush Brush(string color)
        {
            var brush = (System.Windows.Media.SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFrom(color);
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Labels default to 14 pt in Paper; bold uses SemiBold.
        /// </summary>
        public static System.Windows.Controls.TextBlock Label(string text, double size = 14, string color = Paper, bool bold = false)
        {
            return new System.Windows.Controls.TextBlock
            {
                Text = text,
                FontSize = size,
                Foreground = Brush(color),
                FontWeight = bold ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal
            };
        }

        /// <summary>
        /// Selected buttons get the mint colour scheme. The button text is also set as the
        /// automation name for screen readers.
        /// </summary>
        public static System.Windows.Controls.Button Button(string text, Action action, bool selected = false)
        {
            var button = new System.Windows.Controls.Button
            {
                Content = text,
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center
            };
            if (selected)
            {
                button.Background = Brush("#254438");
                button.Foreground = Brush(Mint);
                button.BorderBrush = Brush("#47755e");
            }
            button.Click += (s, e) => action();
            System.Windows.Automation.AutomationProperties.SetName(button, text);
            return button;
        }

        /// <summary>
        /// Every card has the same fill, a 1 px border, a 16 px corner radius and a 14 px gap below
        /// it; padding defaults to 20.
        /// </summary>
        public static System.Windows.Controls.Border Box(System.Windows.UIElement child, int pad = 20)
        {
            return new System.Windows.Controls.Border
            {
                Child = child, Padding = new System.Windows.Thickness(pad),
                Background = Brush(Card),
                BorderBrush = Brush("#27343e"), BorderThickness = new System.Windows.Thickness(1),
                CornerRadius = new System.Windows.CornerRadius(16), Margin = new System.Windows.Thickness(0, 0, 0, 14)
            };
        }


        /// <summary>
        /// Skipped when the system turns client-area animation off. Otherwise the element slides up
        /// 8 px over 230 ms with ease-out and fades in over 210 ms.
        /// </summary>
        public static void Enter(System.Windows.FrameworkElement el)
        {
            if (!System.Windows.SystemParameters.ClientAreaAnimation) return;
            var move = new System.Windows.Media.TranslateTransform(0, 8);
            el.RenderTransform = move;
            move.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty,
                new System.Windows.Media.Animation.DoubleAnimation(8, 0, TimeSpan.FromMilliseconds(230))
                { EasingFunction = new System.Windows.Media.Animation.QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut }});
            el.BeginAnimation(System.Windows.UIElement.OpacityProperty,
                new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(210)));
        }

        /// <summary>
        /// Pulses opacity from 0.5 to 1 and back, each leg lasting 2.1 seconds, forever; it is
        /// skipped when client-area animation is off.
        /// </summary>
        public static void Breathe(System.Windows.FrameworkElement el)
        {
            if (!System.Windows.SystemParameters.ClientAreaAnimation) return;
            el.BeginAnimation(System.Windows.UIElement.OpacityProperty,
                new System.Windows.Media.Animation.DoubleAnimation(0.5, 1, TimeSpan.FromSeconds(2.1))
                { AutoReverse = true, RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever });
        }

        /// <summary>
        /// The window handle only exists after SourceInitialized, so the DWM call is deferred until
        /// then; its return code is ignored.
        /// </summary>
        public static void DarkFrame(System.Windows.Window w)
        {
            w.SourceInitialized += (s, e) =>
            {
                int on = 1;
                DwmSetWindowAttribute(new System.Windows.Interop.WindowInteropHelper(w).Handle, 20, ref on, 4);
            };
        }
    }
}
