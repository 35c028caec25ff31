/*
 * Four independent pieces of a WPF desktop client. Plot is a line chart: Set turns sample rows
 * into per-series value arrays, picks the unit scale and axis top, and restores a pinned moment by
 * timestamp. ShowValue then sends a text readout through the display callback, and OnRender draws
 * the chart. PowerTimerOverlay is a small topmost countdown window that a one-second clock
 * updates, shrinks after ten seconds and closes at the deadline. ProfileCleanup runs the agent's
 * restore step, then deletes known profile files, but only inside directories that are not reached
 * through reparse points.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace VMMonitor {
    /// <summary>
    /// Chart of several series on one shared vertical axis. Each row is a dictionary read through
    /// Data.N for "ts", "count" and the series' own values.
    /// </summary>
    internal sealed class Plot : FrameworkElement {
        /// <summary>
        /// Pixel margins for axis labels. IndexAt and OnRender both use them, so the mouse-to-row
        /// mapping matches the drawing.
        /// </summary>
        const double Left = 46, Right = 10;
        readonly Series[] lines;
        readonly string unit;
        readonly Action<string, string> display;
        List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
        /// <summary>
        /// values[n][i] is series n at row i, and NaN marks a gap.
        /// </summary>
        double[][] values = Array.Empty<double[]>();
        string displayUnit;
        /// <summary>
        /// max is the top of the vertical axis. A NaN pinnedTime means nothing is pinned, and -1
        /// for hover or selected means no row.
        /// </summary>
        double max, pinnedTime = Double.NaN; int hover = -1, selected = -1;
        public Plot(string title, string unit, Series[] lines, Action<string, string> display) {
            this.lines = lines; this.unit = displayUnit = unit; this.display = display; Focusable = true;
            Cursor = Cursors.Cross; Height = 170; AutomationProperties.SetName(this, title);
            AutomationProperties.SetHelpText(this, "Нажмите на точку или используйте стрелки для выбора времени. Escape снимает выделение.");
            // The readout is rebuilt only when the pointer crosses into a different row, not on
            // every pixel of movement.
            MouseMove += (s, e) => { int next = IndexAt(e.GetPosition(this).X); if (next != hover) { hover = next; ShowValue(); } };
            MouseLeave += (s, e) => { hover = -1; ShowValue(); };
            // Clicking the row that is already selected unpins it, and clicking any other row pins
            // the nearest one.
            MouseLeftButtonDown += (s, e) => { Focus(); int next = IndexAt(e.GetPosition(this).X); Pin(selected == next ? -1 : next); e.Handled = true; };
            KeyDown += (s, e) => {
                if (rows.Count == 0) return;
                // Arrows step from the selection, or from the latest row with data. If no row has
                // data, current is -1 and both Left and Right pin row 0.
                int current = selected >= 0 ? selected : Latest();
                switch (e.Key) {
                    case Key.Left: Pin(Math.Max(0, current - 1)); break;
                    case Key.Right: Pin(Math.Min(rows.Count - 1, current + 1)); break;
                    case Key.End: Pin(rows.Count - 1); break;
                    case Key.Home: Pin(0); break;
                    case Key.Escape: hover = -1; Pin(-1); break;
                    default: return;
                }
                e.Handled = true;
            };
            GotKeyboardFocus += (s, e) => InvalidateVisual(); LostKeyboardFocus += (s, e) => InvalidateVisual();
        }
        /// <summary>
        /// Maps x to the nearest row, clamped to the valid range, or -1 with no rows. Example:
        /// ActualWidth 356 leaves 300 px, so with 5 rows x=196 gives (150/300)*4 = 2, which is row
        /// 2.
        /// </summary>
        int IndexAt(double x) { return rows.Count == 0 ? -1 : Math.Max(0, Math.Min(rows.Count - 1, (int)Math.Round((x - Left) / Math.Max(1, ActualWidth - Left - Right) * (rows.Count - 1)))); }
        /// <summary>
        /// Storing the row's timestamp lets Set find the same moment again after the rows are
        /// replaced.
        /// </summary>
        void Pin(int index) { selected = index; pinnedTime = index < 0 ? Double.NaN : Data.N(rows[index], "ts", Double.NaN); ShowValue(); }
        public void Set(List<Dictionary<string, object>> data) {
            rows = data;
            // A row whose count is zero or less becomes a gap in every series. A missing count
            // defaults to 1, so the row counts as present.
            values = lines.Select(line => rows.Select(r => Data.N(r, "count", 1) <= 0 ? Double.NaN : line.Read(r)).ToArray()).ToArray();
            double largest = values.SelectMany(v => v).Where(IsValue).DefaultIfEmpty(0).Max();
            displayUnit = unit;
            // Small rates are rescaled: below 1 MiB/s they become KiB/s (×1024), and below 1/1024
            // MiB/s they become B/s (×1048576). For example, a largest value of 0.0005 becomes
            // 524.288 B/s.
            if (unit == "МиБ/с" && largest < 1) {
                bool bytes = largest < 1.0 / 1024; double scale = bytes ? 1024.0 * 1024 : 1024;
                displayUnit = bytes ? "Б/с" : "КиБ/с";
                foreach (var serie in values) for (int i = 0; i < serie.Length; i++) serie[i] *= scale;
                largest *= scale;
            }
            if (unit == "%") max = 100;
            else { double magnitude = Math.Pow(10, Math.Floor(Math.Log10(largest > 0 ? largest : 1))); max = Math.Max(magnitude, Math.Ceiling(largest / magnitude) * magnitude); if (unit == "°C") max = Math.Max(60, max); if (unit == "IOPS") max = Math.Max(1, max); }
            selected = -1;
            // Re-selects the row whose ts is closest to the pinned time, but only while that time
            // lies inside the new data's range. Otherwise the pin is dropped just below.
            if (!Double.IsNaN(pinnedTime) && rows.Count > 0 && pinnedTime >= Data.N(rows[0], "ts", Double.NaN) && pinnedTime <= Data.N(rows[rows.Count - 1], "ts", Double.NaN)) {
                selected = 0; for (int i = 1; i < rows.Count; i++) if (Math.Abs(Data.N(rows[i], "ts", Double.NaN) - pinnedTime) < Math.Abs(Data.N(rows[selected], "ts", Double.NaN) - pinnedTime)) selected = i;
            }
            if (selected < 0) pinnedTime = Double.NaN;
            hover = -1; ShowValue();
        }
        bool IsValue(double v) { return !Double.IsNaN(v) && !Double.IsInfinity(v); }
        /// <summary>
        /// Milliseconds below 1 keep up to four decimals, values of 10 or more keep one, and all
        /// others keep two.
        /// </summary>
        string Number(double v) { return v.ToString(unit == "мс" && Math.Abs(v) < 1 ? "0.####" : Math.Abs(v) >= 10 ? "0.#" : "0.##"); }
        /// <summary>
        /// Returns the last row where any series has a finite value, or -1.
        /// </summary>
        int Latest() { for (int i = rows.Count - 1; i >= 0; i--) if (values.Any(v => IsValue(v[i]))) return i; return -1; }
        void ShowValue() {
            // The readout row is chosen in this order: the pinned row first, then the hovered row,
            // then the latest row with data.
            int i = selected >= 0 ? selected : (hover >= 0 ? hover : Latest());
            var time = i < 0 ? 0 : Data.N(rows[i], "ts", 0);
            // For detailed series the shown time comes from "details_ts", falling back to the
            // row's "ts".
            if (i >= 0 && lines[0].Detailed) time = Data.N(rows[i], "details_ts", time);
            // Each series shows its value with the current display unit, or a dash when that row
            // is a gap. The same text is also set as the automation item status.
            string text = i < 0 ? "Нет измерений за период" : (selected >= 0 ? "Выбрано · " : "") + Data.LocalTime(time).ToString("dd.MM · HH:mm") + "     " +
                String.Join("     ", lines.Select((line, n) => line.Name + "  " + (IsValue(values[n][i]) ? Number(values[n][i]) + " " + displayUnit : "—")));
            display(text, displayUnit); AutomationProperties.SetItemStatus(this, text); InvalidateVisual();
        }
        void Text(DrawingContext dc, string text, double x, double y, int align = 0) {
            // align 0 draws left-aligned, 1 centered and 2 right-aligned, by shifting x by
            // width*align/2.
            var formatted = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 11, Look.Brush("#9cabba"), VisualTreeHelper.GetDpi(this).PixelsPerDip);
            dc.DrawText(formatted, new Point(x - formatted.Width * align / 2, y));
        }
        protected override void OnRender(DrawingContext dc) {
            // The plot area starts 12 px from the top and leaves room below for the time labels.
            double width = Math.Max(1, ActualWidth - Left - Right), height = Math.Max(1, ActualHeight - 38);
            // A single row is centered horizontally. Y clamps the value to [0, max] and flips it
            // so larger values sit higher.
            double X(int cx) { return rows.Count == 1 ? Left + width / 2 : Left + width * cx / (rows.Count - 1); }
            double Y(double cy) { return 12 + height * (1 - Math.Max(0, Math.Min(max, cy)) / max); }
            // A transparent fill over the whole area makes every point hit-testable for the mouse.
            // The border is drawn only while the control has keyboard focus.
            dc.DrawRectangle(Brushes.Transparent, IsKeyboardFocused ? new Pen(Look.Brush("#70e5ad"), 1) : null, new Rect(RenderSize));
            var grid = new Pen(Look.Brush("#30404b"), 1) { DashStyle = DashStyles.Dot };
            // Five dotted gridlines mark 0, 25, 50, 75 and 100% of max, each labelled
            // right-aligned just left of the plot.
            for (int i = 0; i <= 4; i++) { double y = 12 + height * (4 - i) / 4; dc.DrawLine(grid, new Point(Left, y), new Point(Left + width, y)); Text(dc, Number(max * i / 4), Left - 6, y - 8, 2); }
            if (rows.Count == 0) { return; }
            for (int n = 0; n < lines.Length; n++) {
                StreamGeometry geometry = new StreamGeometry(); var brush = Look.Brush(lines[n].Color); bool open = false;
                using (StreamGeometryContext screen = geometry.Open()) {
                    for (int i = 0; i < rows.Count; i++) {
                        // A non-finite value ends the current figure, and the next valid point
                        // starts a new one. A figure's first point gets a dot when the next value
                        // is a gap or it is the last row, because a one-point figure would draw
                        // nothing.
                        var v = values[n][i]; if (!IsValue(v)) { open = false; continue; }
                        Point p = new Point(X(i), Y(v));
                        if (!open) { screen.BeginFigure(p, false, false); if (i == rows.Count - 1 || !IsValue(values[n][i + 1])) dc.DrawEllipse(brush, null, p, 2.5, 2.5); open = true; }
                        else screen.LineTo(p, true, true);
                    }
                }
                dc.DrawGeometry(null, new Pen(brush, 2.2) { LineJoin = PenLineJoin.Round }, geometry);
            }
            DateTime first = Data.LocalTime(Data.N(rows[0], "ts", 0)), last = Data.LocalTime(Data.N(rows[rows.Count - 1], "ts", 0));
            // Labels show the date when the span exceeds 26 hours, otherwise the time. There are
            // up to 4 intervals at 400 px or wider, otherwise 2, and never more than rows-1. For
            // example, 10 rows with 4 steps label rows 0, 2, 4, 7 and 9, first left-aligned, last
            // right-aligned, the rest centered.
            string format = (last - first).TotalHours > 26 ? "dd MMM" : "HH:mm"; int steps = Math.Min(rows.Count - 1, ActualWidth >= 400 ? 4 : 2);
            for (int step = 0; step <= steps; step++) { int i = steps == 0 ? 0 : (int)Math.Round((double)(rows.Count - 1) * step / steps); Text(dc, Data.LocalTime(Data.N(rows[i], "ts", 0)).ToString(format), X(i), 12 + height + 6, step == steps ? 2 : (step == 0 ? 0 : 1)); }
            // The marker follows the pinned row, or else the hovered row, with a larger dot on
            // each series that has a value there.
            int marker = selected >= 0 ? selected : hover;
            if (marker >= 0 && marker < rows.Count) {
                var pen = new Pen(Look.Brush("#9cabba"), 1); double x = X(marker); dc.DrawLine(pen, new Point(x, 12), new Point(x, 12 + height));
                for (int n = 0; n < lines.Length; n++) if (IsValue(values[n][marker])) dc.DrawEllipse(Look.Brush(lines[n].Color), null, new Point(x, Y(values[n][marker])), 4, 4);
            }
        }
    }
    /// <summary>
    /// Borderless topmost countdown card in the bottom-right of the work area. The deadline and
    /// start are Unix seconds.
    /// </summary>
    internal sealed class PowerTimerOverlay : Window {
        /// <summary>
        /// The compact card is wider when a day or more remains, because FormatRemaining then adds
        /// a day prefix.
        /// </summary>
        const double ExpandedWidth = 316, ExpandedHeight = 86, CompactHeight = 46; readonly double compactWidth; readonly long deadline; readonly Func<string, System.Threading.Tasks.Task> cancel;
        internal string TimerId { get; } DateTime compactAt; bool compact, dismissing; readonly DispatcherTimer clock = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(1) };
        readonly TextBlock countdown = Look.Label("", 19, "#eff7f3", true), caption = Look.Label("До выключения компьютера", 12, "#9cabba", false); readonly Button cancelButton = new Button();
        readonly Border surface = new Border();
        [DllImport("user32.dll", EntryPoint = "GetWindowLong")] static extern int GetWindowLong(IntPtr window, int index);
        [DllImport("user32.dll", EntryPoint = "SetWindowLong")] static extern int SetWindowLong(IntPtr window, int index, int value);
        internal PowerTimerOverlay(string id, long end, long start, Func<string, System.Threading.Tasks.Task> cancelTimer) {
            // The card starts compact when it opens ten or more seconds after the timer started.
            // Otherwise it collapses ten seconds after creation.
            TimerId = id; deadline = end; cancel = cancelTimer; long current = DateTimeOffset.UtcNow.ToUnixTimeSeconds(); compact = current - start >= 10; compactWidth = end - current >= 86400 ? 240 : 206;
            compactAt = DateTime.UtcNow.AddSeconds(10);
            Title = "Таймер выключения · VM Monitor"; WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.Manual; ShowInTaskbar = ShowActivated = false; Topmost = true; AllowsTransparency = true; Background = Brushes.Transparent; Width = compact ? compactWidth : ExpandedWidth; Height = compact ? CompactHeight : ExpandedHeight;
            surface.Background = Look.Brush("#17212a"); surface.CornerRadius = new CornerRadius(9); surface.BorderBrush = Look.Brush("#456457"); surface.BorderThickness = new Thickness(1); Content = surface;
            DockPanel outer = new DockPanel { Margin = new Thickness(12, 0, 7, 0) }; surface.Child = outer;
            TextBlock icon = Look.Label("\uE7E8", 19, "#70e5ad", false); icon.FontFamily = new FontFamily("Segoe MDL2 Assets"); icon.VerticalAlignment = VerticalAlignment.Center; icon.Margin = new Thickness(0, 0, 10, 0); DockPanel.SetDock(icon, Dock.Left); outer.Children.Add(icon);
            cancelButton.VerticalAlignment = VerticalAlignment.Center; cancelButton.Margin = new Thickness(0); cancelButton.Foreground = Look.Brush("#eff7f3"); cancelButton.Padding = new Thickness(8, 4, 8, 4);
            cancelButton.ToolTip = "Отменить выключение компьютера"; AutomationProperties.SetName(cancelButton, "Отменить выключение компьютера");
            cancelButton.Click += async (s, e) => await RequestCancel(); DockPanel.SetDock(cancelButton, Dock.Right); outer.Children.Add(cancelButton);
            StackPanel textPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center }; caption.Margin = new Thickness(0, 0, 0, 3); textPanel.Children.Add(caption);
            countdown.TextWrapping = TextWrapping.NoWrap;
            countdown.FontFamily = new FontFamily("Consolas, Courier New"); textPanel.Children.Add(countdown); outer.Children.Add(textPanel);
            RefreshLayout();
            countdown.Text = FormatRemaining(deadline - DateTimeOffset.UtcNow.ToUnixTimeSeconds()); Anchor();
            // The window handle exists only once SourceInitialized fires, so the extended style
            // flags are changed here.
            SourceInitialized += (s, e) => { IntPtr handle = new System.Windows.Interop.WindowInteropHelper(this).Handle; int ex = GetWindowLong(handle, -20); SetWindowLong(handle, -20, (ex | 0x08000080) & ~0x00040000); };
            // The handler on the static SystemParameters event is removed on close, because a
            // static event would otherwise keep this window referenced.
            Loaded += (s, e) => { SystemParameters.StaticPropertyChanged += WorkAreaChanged; clock.Start(); }; Closed += (s, e) => { clock.Stop(); SystemParameters.StaticPropertyChanged -= WorkAreaChanged; };
            clock.Tick += (s, e) => UpdateTime();
        }
        void WorkAreaChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e) { if (e.PropertyName == "WorkArea") Anchor(); }
        /// <summary>
        /// Keeps the card 12 px from the work area's right and bottom edges. It runs after each
        /// size change and whenever the work area changes.
        /// </summary>
        void Anchor() { Rect area = SystemParameters.WorkArea; Left = area.Right - Width - 12; Top = area.Bottom - Height - 12; }
        void RefreshLayout() {
            caption.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
            cancelButton.Content = compact ? "×" : "Отменить";
            cancelButton.FontSize = compact ? 16 : 12;
        }
        /// <summary>
        /// Negative input shows as zero. Example: 90061 seconds gives "1 д 01:01:01".
        /// </summary>
        internal static string FormatRemaining(long seconds) { TimeSpan span = TimeSpan.FromSeconds(Math.Max(0, seconds)); return (span.Days > 0 ? span.Days + " д " : "") + span.ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture); }
        void UpdateTime() {
            long seconds = deadline - DateTimeOffset.UtcNow.ToUnixTimeSeconds(); countdown.Text = FormatRemaining(seconds);
            // At or past the deadline the card closes. Before that, it collapses once compactAt
            // has passed.
            if (seconds <= 0) Dismiss(); else if (!compact && DateTime.UtcNow >= compactAt) { compact = true; RefreshLayout(); ResizeCard(compactWidth, CompactHeight); }
        }
        /// <summary>
        /// A 180 ms ease-out animation at up to 24 fps. FillBehavior.Stop makes the property revert
        /// when the animation ends, so callers set final values in Completed.
        /// </summary>
        static DoubleAnimation Motion(double from, double to) { var motion = new DoubleAnimation(from, to, TimeSpan.FromMilliseconds(180)) { FillBehavior = FillBehavior.Stop }; motion.EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }; Timeline.SetDesiredFrameRate(motion, 24); return motion; }
        void ResizeCard(double width, double height) {
            // Growing, or animations turned off, resizes at once. Shrinking scales the surface
            // toward its bottom-right corner first, then applies the real size.
            if (!SystemParameters.ClientAreaAnimation || width >= Width) { Width = width; Height = height; Anchor(); surface.RenderTransform = Transform.Identity; return; }
            ScaleTransform fold = new ScaleTransform(); surface.RenderTransformOrigin = new Point(1, 1); surface.RenderTransform = fold;
            DoubleAnimation vertical = Motion(1, height / Height);
            // The real size is applied only if the card is not closing and no newer transform has
            // replaced this fold.
            vertical.Completed += (s, e) => { if (!dismissing && surface.RenderTransform == fold) { Width = width; Height = height; Anchor(); surface.RenderTransform = Transform.Identity; } };
            fold.BeginAnimation(ScaleTransform.ScaleXProperty, Motion(1, width / Width)); fold.BeginAnimation(ScaleTransform.ScaleYProperty, vertical);
        }
        async System.Threading.Tasks.Task RequestCancel() {
            // The disabled button blocks repeat requests while one is still running.
            if (dismissing || !cancelButton.IsEnabled) return;
            cancelButton.IsEnabled = false;
            // On failure, while the card is still shown, it expands again, shows an error with the
            // exception message as a tooltip, restarts the ten-second collapse and re-enables the
            // button. On success the button stays disabled.
            try { await cancel(TimerId); }
            catch (Exception ex) { if (dismissing || !IsVisible) return; compact = false; compactAt = DateTime.UtcNow.AddSeconds(10); caption.Text = "Не удалось отменить. Повторите попытку."; caption.ToolTip = ex.Message; caption.Foreground = Look.Brush("#eaba75"); RefreshLayout(); ResizeCard(ExpandedWidth, ExpandedHeight); cancelButton.IsEnabled = true; }
        }
        /// <summary>
        /// Repeated calls do nothing. The card slides down 9 px while fading and closes when the
        /// fade ends, or closes at once if it is hidden or animations are off.
        /// </summary>
        internal void Dismiss() {
            if (dismissing) return; dismissing = true; clock.Stop(); cancelButton.IsEnabled = false;
            if (!IsVisible || !SystemParameters.ClientAreaAnimation) { Close(); return; }
            var offset = new TranslateTransform(); surface.RenderTransform = offset;
            offset.BeginAnimation(TranslateTransform.YProperty, Motion(0, 9));
            var fade = Motion(1, 0); fade.Completed += (s, e) => { if (IsVisible) Close(); }; surface.BeginAnimation(UIElement.OpacityProperty, fade);
        }
    }
    internal static class ProfileCleanup {
        /// <summary>
        /// True only if the path and every ancestor exist and none is a reparse point, so later
        /// deletes stay in directories reached without links.
        /// </summary>
        static bool OrdinaryDirectory(string path) {
            for (DirectoryInfo current = new DirectoryInfo(path); current != null; current = current.Parent)
                if (!current.Exists || (current.Attributes & FileAttributes.ReparsePoint) != 0) return false;
            return true;
        }
        /// <summary>
        /// Deletes only an existing file that is not itself a reparse point. Missing files are
        /// ignored.
        /// </summary>
        static void RemoveFile(string folder, string name) { FileInfo item = new FileInfo(Path.Combine(folder, name)); if (item.Exists && (item.Attributes & FileAttributes.ReparsePoint) == 0) item.Delete(); }
        /// <summary>
        /// Deletes the folder only when it has no entries left.
        /// </summary>
        static void RemoveIfEmpty(string folder) { if (Directory.GetFileSystemEntries(folder).Length == 0) Directory.Delete(folder); }
        static void RemoveLauncherCopies(string updates) {
            string root = Path.Combine(updates, "launcher"); if (!OrdinaryDirectory(root)) return;
            foreach (DirectoryInfo directory in new DirectoryInfo(root).EnumerateDirectories()) {
                // Only subfolders named with exactly 64 hex digits are touched. Inside them, the
                // launcher executable, its config, and .part files named as a 32-digit "N"-format
                // GUID are removed.
                if (directory.Name.Length != 64 || !directory.Name.All(Uri.IsHexDigit) || !OrdinaryDirectory(directory.FullName)) continue;
                RemoveFile(directory.FullName, "VMMonitorLauncher.exe"); RemoveFile(directory.FullName, "VMMonitorLauncher.exe.config");
                foreach (FileInfo copy in directory.EnumerateFiles("*.part")) { Guid id; if (Guid.TryParseExact(Path.GetFileNameWithoutExtension(copy.Name), "N", out id)) RemoveFile(directory.FullName, copy.Name); }
                RemoveIfEmpty(directory.FullName);
            }
            RemoveIfEmpty(root);
        }
        /// <summary>
        /// Order matters: the agent's restore step must exit with code 0 before any agent state is
        /// deleted. A non-zero exit throws IOException, so autostart and every file stay as they
        /// were.
        /// </summary>
        public static void Remove() {
            string agent = Path.Combine(Edition.Profile, "agent");
            if (OrdinaryDirectory(agent)) {
                string executable = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "agent", "VMMonitorAgent.exe");
                ProcessStartInfo info = new ProcessStartInfo(executable, "--restore-before-uninstall");
                info.WorkingDirectory = Path.GetDirectoryName(executable); info.UseShellExecute = false; info.CreateNoWindow = true;
                // The agent process finds the state directory through this environment variable.
                info.EnvironmentVariables["PCMON_STATE_DIR"] = agent;
                // WaitForExit blocks the caller until the restore step finishes.
                using (Process restore = Process.Start(info)) { restore.WaitForExit(); if (restore.ExitCode != 0) throw new IOException("Не удалось восстановить исходные настройки. Проверьте ограничения и подключение устройств."); }
                foreach (string name in new[] { "access.sqlite", "access.sqlite-shm", "access.sqlite-wal", "access.sqlite-journal", "lan-certificate.pem", "lan-encrypted-key.pem", "agent.log", "agent.log.1", "agent.log.2" }) RemoveFile(agent, name);
                RemoveIfEmpty(agent);
            }
            // Autostart is turned off even when the agent directory is absent or not an ordinary
            // directory.
            Data.SetAutoStart(false);
            string desktop = Path.Combine(Edition.Profile, "desktop"), updates;
            // If the desktop directory is missing or reached through a link, nothing under it is
            // removed.
            if (!OrdinaryDirectory(desktop)) return;
            RemoveFile(desktop, "agreement-v2.accepted"); RemoveFile(desktop, "graphs-show-empty");
            RemoveFile(desktop, "launcher-result.json"); RemoveFile(desktop, "launcher-attempt.json");
            updates = Path.Combine(desktop, "updates");
            if (OrdinaryDirectory(updates)) {
                RemoveLauncherCopies(updates);
                foreach (string file in Directory.EnumerateFiles(updates)) {
                    string extension = Path.GetExtension(file);
                    Guid id;
                    // Only .msi and .part files whose base name is an "N"-format GUID are deleted.
                    // Other files keep the updates folder from being removed.
                    if ((extension == ".msi" || extension == ".part") && Guid.TryParseExact(Path.GetFileNameWithoutExtension(file), "N", out id)) RemoveFile(updates, Path.GetFileName(file));
                }
                RemoveIfEmpty(updates);
            }
            RemoveIfEmpty(desktop);
        }
    }
    /// <summary>
    /// Immutable pair of an update's verifying flag and its byte count.
    /// </summary>
    internal sealed class UpdateTransfer {
        public readonly bool Verifying; public readonly long Bytes;
        public UpdateTransfer(bool verifying, long bytes) { Verifying = verifying; Bytes = bytes; }
    }
}
