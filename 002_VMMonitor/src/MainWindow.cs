/*
 * Draws a looping 30-second animation on a non-interactive WPF element, and defines a small value
 * pairing a verifying flag with a byte count. A DispatcherTimer only invalidates the element, and
 * OnRender turns the stopwatch into a time t within the cycle. From t it sets opacity, scale and
 * position for each layer: starfield, a wall of code text, characters spiralling inward, a tilted
 * accretion disk with orbiting sparks and text fragments, a flash, and a spiral galaxy. The disk
 * and galaxy are frozen vector drawings built once in the constructor from fixed random seeds.
 * GeometryLayer can rasterise them into cached bitmaps, but only while animation runs and size and
 * DPI have held still. SetMotion starts and stops the loop, and Dispose stops it for good.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;

namespace VMMonitor
{
internal sealed class UpdateTransfer
{
    public readonly bool Verifying;
    public readonly long Bytes;

    public UpdateTransfer(bool verifying, long bytes)
    {
        Verifying = verifying;
        Bytes = bytes;
    }
}

/// <summary>
/// Prepare must run before the text layers draw, because they read code, characters, lineSize and
/// fontDpi, so OnRender calls it first.
/// </summary>
internal sealed class BlackHoleScene : System.Windows.FrameworkElement, IDisposable
{
    /// <summary>
    /// Cycle is the loop length in seconds, and every timing constant in OnRender, CodeWall and
    /// Infall is a second within it.
    /// </summary>
    private const double Cycle = 30.0, Tau = 2.0 * Math.PI;
    private static readonly Brush Space = Solid("#090C13"), Shadow = Solid("#050608");
    private static readonly Brush[] Stars = { Solid("#657486"), Solid("#A6B8CA"), Solid("#D5DBE0"), Solid("#D7BA9D") };
    private static readonly Brush[] Hot = { Solid("#A8472D"), Solid("#DB733B"), Solid("#FFAC65"), Solid("#FFF0BE"), Solid("#FFF9DB") };
    private static readonly Color[] ArmColors = { Hex("#55D7DF"), Hex("#DF5AAE"), Hex("#EFB65B"), Hex("#9F75E7"), Hex("#579CE1") };
    private static readonly Typeface CodeFont = new Typeface(new FontFamily("Consolas, Courier New"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
    /// <summary>
    /// Entries 0 to 7 form the left column and entries 8 onward the right column, which is dropped
    /// when the element is narrower than 640.
    /// </summary>
    private static readonly string[] Lines = { "def camera(t):", "    D = D0 / zoom(t)", "    el, az = elev(t), azim(t)", "    return C, r, u, f", "def project(P, cam):", "    d = P - C", "    z = d @ f", "    zz = np.maximum(z, 1e-3)",
        "def pulse(t):", "    ph = (t - BEATO) % BEATP", "    return math.exp(-ph / 0.09)", "phi = flat * (math.pi / 2)", "r, th = sim.r, sim.th", "wave = np.zeros(NP)" };
    /// <summary>
    /// Drawn in FallingType as orbiting text, with colours chosen from Hot by index.
    /// </summary>
    private static readonly string[] Fragments = { "r", "th", "phi", "+", "0.15", "dt", "f", "C", "*", "z", "np", "t", "rE", "/", "=", "k" };
    private static readonly Pen PhotonRim = Stroke(Solid("#C98955"), 0.012);
    private static readonly Brush Flash = Glow(Hex("#FFE6C7"), 205);

    /// <summary>
    /// Draws a frozen DrawingGroup either as vectors or as a bitmap of it, rendered once and reused
    /// while the pixel density stays close.
    /// </summary>
    private sealed class GeometryLayer
    {
        private readonly DrawingGroup source;
        private readonly Rect bounds;
        private RenderTargetBitmap surface;
        private double cachedDensity;

        public GeometryLayer(DrawingGroup drawing)
        {
            source = drawing;
            bounds = source.Bounds;
            // Pads the rasterised area by 0.025 drawing units on every side.
            bounds.Inflate(0.025, 0.025);
        }

        /// <summary>
        /// density is device pixels per drawing unit. The bitmap is built at 1.35 times density and
        /// reused while the needed density stays between that value and that value divided by 1.85.
        /// For example, a build at density 100 stores 135, which serves densities from about 73 to
        /// 135.
        /// </summary>
        public void Paint(DrawingContext dc, double density, bool settled)
        {
            if (!settled) {
                dc.DrawDrawing(source);
                return;
            }
            if (surface == null || cachedDensity < density || cachedDensity > density * 1.85)
            {
                double scale = density * 1.35;
                int width = (int)Math.Ceiling(bounds.Width * scale), height = (int)Math.Ceiling(bounds.Height * scale);
                // Bitmaps that are empty or above 6.5 million pixels are not built, and the cache
                // is dropped so the vectors are drawn.
                if (width < 1 || height < 1 || (long)width * height > 6500000L) { surface = null; dc.DrawDrawing(source); return; }
                RenderTargetBitmap next = new RenderTargetBitmap(width, height, 96.0, 96.0, PixelFormats.Pbgra32);
                DrawingVisual visual = new DrawingVisual();
                using (DrawingContext context = visual.RenderOpen())
                {
                    // Moves the padded bounds' top-left corner to pixel (0,0) and scales drawing
                    // units to bitmap pixels. DrawImage into bounds then maps the bitmap back onto
                    // the same area.
                    Matrix transform = new Matrix(scale, 0.0, 0.0, scale, -bounds.X * scale, -bounds.Y * scale);
                    context.PushTransform(new MatrixTransform(transform)); context.DrawDrawing(source); context.Pop();
                }
                next.Render(visual); next.Freeze(); surface = next; cachedDensity = scale;
            }
            dc.DrawImage(surface, bounds);
        }

        /// <summary>
        /// The next settled Paint rebuilds the bitmap.
        /// </summary>
        public void Release()
        {
            surface = null;
        }
    }

    private readonly DispatcherTimer timer;
    private readonly Stopwatch clock = new Stopwatch();
    private readonly GeometryLayer accretion, galaxy;
    /// <summary>
    /// Star positions are fractions of the element size, scaled in Prepare; radii are in
    /// device-independent pixels.
    /// </summary>
    private readonly Point[] starPositions = new Point[230];
    private readonly double[] starRadii = new double[230];
    private readonly Brush haze = Glow(Color.FromRgb(0xDB, 0x6F, 0x33), 78);
    private readonly Brush halo = Glow(Color.FromRgb(0xF4, 0x84, 0x42), 68);
    private readonly Brush spaceDust = Glow(Color.FromRgb(0x39, 0x4F, 0x6D), 55);
    /// <summary>
    /// Timestamp of the last size or DPI change; StableForCaching waits a sixth of a second after
    /// it.
    /// </summary>
    private long sizeChangedAt;
    /// <summary>
    /// When true, OnRender draws the fixed moment t = 1.30 instead of the clock time.
    /// </summary>
    private bool staticFrame = true;
    private DrawingGroup sky; private Size skySize;
    /// <summary>
    /// characters holds printable ASCII 32 to 126, indexed by character code minus 32.
    /// </summary>
    private FormattedText[] code, fragments, characters;
    private double fontDpi, lineSize; private bool disposed;

    public BlackHoleScene()
    {
        ClipToBounds = true; IsHitTestVisible = false; Focusable = false;
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Ideal);
        // A fixed seed gives the same starfield on every run.
        Random random = new Random(1709);
        for (int i = 0; i < starPositions.Length; i++) {
            starPositions[i] = new Point(random.NextDouble(), random.NextDouble()); starRadii[i] = 0.38 + Math.Pow(random.NextDouble(), 4.0);
        }
        DrawingGroup composite = new DrawingGroup();
        // Paint order gives the occlusion: back half of the disk, then the dark shadow disc over
        // it, then the rim, then the front half over the shadow.
        using (DrawingContext dc = composite.Open()) {
            dc.DrawEllipse(haze, null, new Point(), 5.26, 0.63); dc.DrawEllipse(halo, null, new Point(), 1.75, 1.62);
            dc.DrawDrawing(BuildDisk(false)); dc.DrawEllipse(Shadow, null, new Point(), 0.963, 0.963);
            dc.DrawEllipse(null, PhotonRim, new Point(), 0.979, 0.979); dc.DrawDrawing(BuildDisk(true));
        }
        composite.Freeze(); accretion = new GeometryLayer(composite); galaxy = new GeometryLayer(BuildGalaxy());
        RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.HighQuality);
        // The high word of Tier is the rendering tier; tier 2 or above runs at 24 frames per
        // second, lower tiers at 16.
        int rate = RenderCapability.Tier >> 16 >= 2 ? 24 : 16;
        timer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher) { Interval = TimeSpan.FromMilliseconds(1000.0 / rate) };
        timer.Tick += Frame;
    }

    public void SetMotion(bool active, bool reduce)
    {
        if (disposed) return;
        // Motion runs only when active and not reduced. The stopwatch is stopped but not reset, so
        // a resumed loop continues from where it paused.
        bool animate = active && !reduce; staticFrame = reduce;
        if (animate && !timer.IsEnabled) { clock.Start(); timer.Start(); InvalidateVisual(); }
        else if (!animate) { timer.Stop(); clock.Stop(); InvalidateVisual(); }
    }

    private void Frame(object sender, EventArgs e)
    {
        InvalidateVisual();
    }

    protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
    {
        // Resets the stability window, so the bitmap cache waits before rasterising at the new
        // DPI.
        base.OnDpiChanged(oldDpi, newDpi); sizeChangedAt = Stopwatch.GetTimestamp(); InvalidateVisual();
    }

    public void Dispose()
    {
        // Repeated calls do nothing, and SetMotion is ignored after disposal.
        if (disposed) return;
        disposed = true;
        timer.Stop(); timer.Tick -= Frame; clock.Stop(); accretion.Release(); galaxy.Release();
    }

    private static Color Hex(string hex)
    {
        return (Color)ColorConverter.ConvertFromString(hex);
    }

    private static Brush Solid(string hex)
    {
        return ColorBrush(Hex(hex));
    }

    private static Brush ColorBrush(Color c)
    {
        var b = new SolidColorBrush(c); b.Freeze(); return b;
    }

    private static Brush Glow(Color color, byte alpha)
    {
        RadialGradientBrush b = new RadialGradientBrush { GradientStops = {
            new GradientStop(Color.FromArgb(alpha, color.R, color.G, color.B), 0.0), new GradientStop(Color.FromArgb((byte)(alpha * 0.56), color.R, color.G, color.B), 0.39), new GradientStop(Color.FromArgb(0, color.R, color.G, color.B), 1.0)
        } };
        b.Freeze(); return b;
    }

    private static Pen Stroke(Brush b, double width)
    {
        Pen p = new Pen(b, width) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
        p.Freeze(); return p;
    }

    private bool StableForCaching
    {
        // False whenever the timer is off, so static or paused frames always draw vectors and
        // never build bitmaps.
        get { return timer.IsEnabled && Stopwatch.GetTimestamp() - sizeChangedAt > Stopwatch.Frequency / 6L; }
    }

    private static double Smooth(double a, double b, double x)
    {
        // Cubic smoothstep: 0 at or below a, 1 at or above b, eased between; Smooth(16.35, 16.9,
        // 16.625) is 0.5.
        double u = Math.Max(0.0, Math.Min(1.0, (x - a) / (b - a))); return u * u * (3.0 - 2.0 * u);
    }

    private static Color Mix(Color a, Color b, double weight, double alpha)
    {
        // Blends RGB by the clamped weight and sets alpha on its own, so Mix(c, c, 0, a) is just c
        // with opacity a.
        double u = Math.Max(0.0, Math.Min(1.0, weight)); return Color.FromArgb((byte)(Math.Max(0.0, Math.Min(1.0, alpha)) * 255.0), (byte)(a.R + (b.R - a.R) * u), (byte)(a.G + (b.G - a.G) * u), (byte)(a.B + (b.B - a.B) * u));
    }

    /// <summary>
    /// Maps an orbit radius and angle onto the tilted disk around the unit-radius shadow. The 0.115
    /// term flattens the ring. The root term is a smooth positive part of side, so points with x
    /// inside about prograde are pushed 0.93 below or 0.97 above the centre. Ignoring the wobble
    /// terms, radius 1.1 at angle π/2 gives side 1, root about 1.004, and y about 0.127 + 0.934 =
    /// 1.06, just outside the shadow.
    /// </summary>
    private static Point Orbit(double radius, double angle, double seed)
    {
        double b = radius * (1.0 + 0.005 * Math.Sin(7.0 * angle + seed) + 0.004 * Math.Sin(11.0 * angle - seed));
        double x = b * Math.Cos(angle), sine = Math.Sin(angle), prograde = 1.035 + 0.095 * (radius - 1.1);
        double side = 1.0 - x * x / (prograde * prograde), root = Math.Sqrt(0.5 * (side + Math.Sqrt(side * side + 0.033)));
        double y = 0.115 * b * sine + (sine < 0.0 ? -0.97 : 0.93) * root;
        y += 0.012 * Math.Sin(4.0 * angle + seed) + 0.009 * Math.Sin(13.0 * angle + seed);
        return new Point(x, y);
    }

    private static StreamGeometry OrbitArc(double radius, double start, double length, double seed)
    {
        StreamGeometry g = new StreamGeometry();
        // Uses at least 8 segments, with more for longer and wider arcs; radius 1.07 over length π
        // gives 133.
        int steps = Math.Max(8, (int)(length * (36.0 + radius * 6.0)));
        using (StreamGeometryContext c = g.Open()) {
            c.BeginFigure(Orbit(radius, start, seed), false, false);
            for (int i = 1; i <= steps; i++) c.LineTo(Orbit(radius, start + length * i / steps, seed), true, true);
        }
        g.Freeze(); return g;
    }

    /// <summary>
    /// Builds one half of the disk: angles 0 to π (the lower half) for the foreground and π to 2π
    /// for the background. It draws 115 rings with radii from 1.07 to 5.09. Ring colour and opacity
    /// peak where density (centred near radius 1.7) and heat (near 1.55) are highest.
    /// </summary>
    private static DrawingGroup BuildDisk(bool foreground)
    {
        DrawingGroup group = new DrawingGroup(); Random random = new Random(foreground ? 1901 : 955);
        Color cold = Hex("#8B3636"), warm = Hex("#FF934B"), hot = Hex("#FFF3C8");
        using (DrawingContext dc = group.Open())
        {
            for (int index = 0; index < 115; index++)
            {
                double t = index / 114.0, radius = 1.07 + 4.02 * Math.Pow(t, 1.46);
                double density = 0.28 + 0.72 * Math.Exp(-Math.Pow((radius - 1.7) / 1.18, 2.0));
                double heat = Math.Exp(-Math.Pow((radius - 1.55) / 0.39, 2.0));
                Color color = Mix(Mix(cold, warm, density, 1.0), hot, heat * 0.92, 1.0);
                // The foreground half is drawn more transparent, with 0.63 of the background's
                // alpha scale.
                double sign = foreground ? 0.63 : 0.92, phase = foreground ? 0.0 : Math.PI, seed = index * 0.89;
                StreamGeometry arc = OrbitArc(radius, phase, Math.PI, seed);
                if (index % 4 == 0) dc.DrawGeometry(null, Stroke(ColorBrush(Mix(color, color, 0.0, 0.11 * density)), 0.075 + 0.018 * density), arc);
                // Absolute mapping spans the gradient across the same x range, -4.9 to 4.8, for
                // every ring, rather than across each ring's own bounds.
                LinearGradientBrush gradient = new LinearGradientBrush { MappingMode = BrushMappingMode.Absolute, StartPoint = new Point(-4.9, 0.0), EndPoint = new Point(4.8, 0.0) };
                double alpha = sign * (0.28 + 0.69 * density) * (0.52 + 0.48 * random.NextDouble());
                gradient.GradientStops.Add(new GradientStop(Mix(cold, color, 0.6, alpha * 0.44), 0.0));
                gradient.GradientStops.Add(new GradientStop(Mix(color, hot, 0.12 + 0.45 * heat, alpha), 0.28));
                gradient.GradientStops.Add(new GradientStop(Mix(color, hot, 0.17 * heat, alpha * 0.91), 0.52));
                gradient.GradientStops.Add(new GradientStop(Mix(cold, color, 0.72, alpha * 0.77), 0.76));
                gradient.GradientStops.Add(new GradientStop(Mix(cold, color, 0.32, alpha * 0.42), 1.0));
                gradient.Freeze(); dc.DrawGeometry(null, Stroke(gradient, 0.011 + 0.016 * density), arc);
                // A short bright bead along each ring, placed at a random start and length.
                double beadStart = phase + random.NextDouble() * 2.46;
                StreamGeometry bead = OrbitArc(radius, beadStart, 0.1 + random.NextDouble() * 0.54, seed);
                dc.DrawGeometry(null, Stroke(ColorBrush(Mix(warm, hot, heat + 0.2, density * 0.87)), 0.009 + random.NextDouble() * 0.01), bead);
            }
            // 450 hot specks scattered over the same half of the disk.
            for (int index = 0; index < 450; index++)
            {
                double radius = 1.1 + 4.1 * random.NextDouble();
                double angle = (foreground ? 0.0 : Math.PI) + random.NextDouble() * Math.PI;
                Point point = Orbit(radius, angle, radius * 0.9); double size = 0.003 + random.NextDouble() * 0.006;
                dc.DrawEllipse(Hot[random.Next(Hot.Length)], null, point, size * 1.8, size);
            }
        }
        group.Freeze(); return group;
    }

    /// <summary>
    /// Builds five logarithmic spiral arms, whose angle grows with the log of the radius. Each arm
    /// has eight faint strands 0.028 rad apart and 540 dots, every seventh of them brighter, plus a
    /// glowing centre.
    /// </summary>
    private static DrawingGroup BuildGalaxy()
    {
        DrawingGroup group = new DrawingGroup(); Random random = new Random(513);
        using (DrawingContext dc = group.Open())
        {
            for (int arm = 0; arm < 5; arm++)
            {
                Color color = ArmColors[arm]; Brush core = ColorBrush(Mix(color, Colors.White, 0.47, 0.91)), soft = ColorBrush(Mix(color, color, 0.0, 0.56));
                for (int strand = 0; strand < 8; strand++)
                {
                    StreamGeometry geometry = new StreamGeometry();
                    using (StreamGeometryContext c = geometry.Open()) for (int step = 0; step <= 86; step++)
                    {
                        double t = step / 86.0, r = 0.17 + 3.86 * t;
                        double a = arm * Tau / 5.0 + 1.45 * Math.Log(1.0 + 2.55 * r) + (strand - 3.5) * 0.028 + 0.02 * Math.Sin(t * 11.0 + arm + strand);
                        Point point = new Point(r * Math.Cos(a), r * Math.Sin(a));
                        if (step == 0) c.BeginFigure(point, false, false); else c.LineTo(point, true, true);
                    }
                    geometry.Freeze(); dc.DrawGeometry(null, Stroke(ColorBrush(Mix(color, color, 0.0, 0.12)), 0.043), geometry);
                }
                for (int index = 0; index < 540; index++)
                {
                    double t = random.NextDouble(), r = 0.14 + 3.93 * t;
                    // The sum of three uniforms minus 1.5 gives a bell-shaped offset in ±1.5 that
                    // widens along the arm with t.
                    double a = arm * Tau / 5.0 + 1.45 * Math.Log(1.0 + 2.55 * r) + (random.NextDouble() + random.NextDouble() + random.NextDouble() - 1.5) * (0.15 + 0.18 * t);
                    Point point = new Point(r * Math.Cos(a), r * Math.Sin(a)); double size = 0.006 + 0.026 * Math.Pow(random.NextDouble(), 4.0);
                    dc.DrawEllipse(index % 7 == 0 ? core : soft, null, point, size, size);
                }
            }
            dc.DrawEllipse(Glow(Hex("#FFD09B"), 180), null, new Point(), 0.61, 0.61);
            dc.DrawEllipse(Hot[4], null, new Point(), 0.055, 0.055);
        }
        group.Freeze(); return group;
    }

    private void Prepare(Size size)
    {
        // The starfield is rebuilt only on a size change, and that change also restarts the
        // stability window for caching.
        if (sky == null || skySize != size)
        {
            sizeChangedAt = Stopwatch.GetTimestamp(); skySize = size; sky = new DrawingGroup();
            using (DrawingContext dc = sky.Open())
            {
                dc.DrawRectangle(Space, null, new Rect(size));
                dc.DrawEllipse(spaceDust, null, new Point(size.Width * 0.65, size.Height * 0.22), size.Width * 0.62, size.Height * 0.50);
                for (int index = 0; index < starPositions.Length; index++)
                {
                    Point point = new Point(starPositions[index].X * size.Width, starPositions[index].Y * size.Height);
                    dc.DrawEllipse(Stars[index % Stars.Length], null, point, starRadii[index], starRadii[index]);
                }
            }
            sky.Freeze();
        }
        double dpi = System.Windows.Media.VisualTreeHelper.GetDpi(this).PixelsPerDip;
        // The text size is 12 below 640 wide and 14 otherwise, and the text is rebuilt only when
        // this size or the DPI changes.
        double em = size.Width < 640 ? 12 : 14;
        if (code != null && dpi == fontDpi && lineSize == em) return;
        fontDpi = dpi; lineSize = em; code = new FormattedText[Lines.Length]; fragments = new FormattedText[Fragments.Length];
        Brush ink = Solid("#A8BAC9"), keyword = Solid("#FFB274"), numeric = Solid("#8BB9D7");
        for (int line = 0; line < code.Length; line++)
        {
            string text = Lines[line]; FormattedText formatted = Words(text, em, ink, dpi);
            // Highlights "def", "return" and each digit.
            if (text.StartsWith("def ")) formatted.SetForegroundBrush(keyword, 0, 3);
            int ret = text.IndexOf("return", StringComparison.Ordinal);
            if (ret >= 0) formatted.SetForegroundBrush(keyword, ret, 6);
            for (int i = 0; i < text.Length; i++) if (char.IsDigit(text[i])) formatted.SetForegroundBrush(numeric, i, 1);
            code[line] = formatted;
        }
        for (int i = 0; i < fragments.Length; i++) fragments[i] = Words(Fragments[i], em - 1, Hot[2 + i % 3], dpi);
        characters = new FormattedText[95];
        for (int i = 0; i < characters.Length; i++) characters[i] = Words(((char)(32 + i)).ToString(), em, Hot[2 + i % 3], dpi);
    }

    private static FormattedText Words(string text, double em, Brush ink, double dpi)
    {
        return new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, CodeFont, em, ink, dpi);
    }

    /// <summary>
    /// Rounds a coordinate to the device pixel grid: with fontDpi 1.25, x = 10.3 becomes
    /// round(12.875) / 1.25 = 10.4.
    /// </summary>
    private double Snap(double x)
    {
        return Math.Round(x * fontDpi) / fontDpi;
    }

    private void CodeWall(DrawingContext dc, Size s, double t, double cx, double cy, double unit)
    {
        // phase is 1 at loop start, fades out between 0.6 and 5.8 s, and returns between 27.5 and
        // 30 s; at t = 3.2, phase is 0.5, which gives opacity 0.4 and a pull of 0.435 unit.
        double phase = 1.0 - Smooth(0.6, 5.8, t) + Smooth(27.5, Cycle, t);
        if (phase <= 0.01) return;
        double pull = (1.0 - phase) * unit * 0.87;
        dc.PushOpacity(0.80 * phase);
        for (int line = 0; line < code.Length; line++)
        {
            bool right = line >= 8; if (right && s.Width < 640) continue;
            // Lines fall into blocks starting at 0, 4, 8 and 11. Blocks 0 and 8 sit above the
            // centre, never higher than y = 47, and blocks 4 and 11 start 0.9 unit below it.
            int block = line < 4 ? 0 : line < 8 ? 4 : line < 11 ? 8 : 11;
            double y = (block == 0 || block == 8 ? Math.Max(47.0, cy - unit * 2.13) : cy + unit * 0.9) + (line - block) * (lineSize + 3.0);
            // Right-column text sits at least 2.55 units right of the centre, then is clamped so
            // it ends 14 pixels before the edge.
            double x = right ? Math.Max(cx + unit * 2.55, s.Width - 32 - 237) : Math.Max(18.0, cx - unit * 6.0);
            if (right) x = Math.Min(x, s.Width - 14 - code[line].WidthIncludingTrailingWhitespace);
            // As the wall fades, both columns slide toward the centre.
            x += right ? -pull : pull;
            dc.DrawText(code[line], new Point(Snap(x), Snap(y)));
        }
        dc.Pop();
    }

    private void Infall(DrawingContext dc, Size size, double t, double cx, double cy, double unit)
    {
        // 84 characters from Lines spiral into the hole. Each starts at a fixed time between 0.24
        // and about 3.86 s and travels for 2.15 s, so all are done before 6.30.
        if (t < 0.24 || t > 6.30) return;
        for (int index = 0; index < 84; index++)
        {
            int line = index % Lines.Length; if (line >= 8 && size.Width < 640) continue;
            string text = Lines[line]; int column = (index * 11 + 3) % text.Length; char c = text[column]; if (c == ' ') continue;
            // For example, index 1 is born at 0.24 + 37 / 97 × 3.66 ≈ 1.64 s.
            double birth = 0.24 + ((index * 37) % 97) / 97.0 * 3.66, p = Smooth(birth, birth + 2.15, t);
            if (p <= 0.0 || p >= 1.0) continue;
            double startX = line >= 8 ? size.Width * 0.81 : size.Width * 0.05, startY = cy - unit * 1.6 + (line % 7) * (lineSize + 3.0);
            double x = startX + column * lineSize * 0.57 - cx, y = startY - cy;
            double radius = Math.Sqrt(x * x + y * y), angle = Math.Atan2(y, x) + p * p * 2.1;
            // The radius shrinks toward 0.90 unit while the angle turns by up to 2.1 rad and the
            // vertical extent flattens to 29 percent. Opacity sin(πp) fades each character in and
            // out.
            radius = radius * (1.0 - p) + unit * 0.90 * p;
            double sx = cx + radius * Math.Cos(angle), sy = cy + radius * Math.Sin(angle) * (1.0 - 0.71 * p);
            dc.PushOpacity(Math.Sin(Math.PI * p) * 0.86); dc.DrawText(characters[c - 32], new Point(Snap(sx), Snap(sy))); dc.Pop();
        }
    }

    private void Disk(DrawingContext dc, double t, double cx, double cy, double unit, double scale, double strength)
    {
        if (strength <= 0.002 || scale < 0.003) return;
        double phase = Tau * t / Cycle;
        dc.PushOpacity(strength); dc.PushTransform(new TranslateTransform(cx, cy));
        // The tilt swings around -7.8 degrees by ±2.2 once per cycle. FallingType repeats this
        // tilt in radians.
        dc.PushTransform(new RotateTransform(-7.8 + 2.2 * Math.Sin(phase))); dc.PushTransform(new ScaleTransform(unit * scale, unit * scale));
        // The density passed leaves out scale, so the animated scale alone never forces a rebuild
        // of the cached bitmap.
        accretion.Paint(dc, unit * 1.08 * fontDpi, StableForCaching);
        for (int index = 0; index < 74; index++)
        {
            double radius = 1.18 + ((index * 43) % 97) / 97.0 * 3.75, angle = (index * 2.39996 + phase * (3 + index % 7)) % Tau;
            // Sparks whose squared distance from the centre is under 0.98 would sit on the shadow
            // and are skipped.
            Point point = Orbit(radius, angle, index * 0.85); if (point.X * point.X + point.Y * point.Y < 0.98) continue;
            double size = 0.006 + 0.006 * (1.0 + Math.Sin(angle + index)); dc.DrawEllipse(Hot[2 + index % 3], null, point, size * 2.5, size);
        }
        dc.Pop(); dc.Pop(); dc.Pop(); dc.Pop();
    }

    private void FallingType(DrawingContext dc, double t, double cx, double cy, double unit, double strength)
    {
        if (strength < 0.04) return;
        // Rotates only the positions by the disk's tilt, so the fragment glyphs stay upright. The
        // unit received already includes the disk scale.
        double phase = Tau * t / Cycle, tilt = (-7.8 + 2.2 * Math.Sin(phase)) * Math.PI / 180.0;
        double ux = Math.Sin(tilt), uy = Math.Cos(tilt);
        dc.PushOpacity(0.65 * strength);
        for (int index = 0; index < 23; index++)
        {
            double angle = index * 2.39996 + phase * (2 + index % 5);
            Point point = Orbit(1.23 + (index * 13) % 31 * 0.13, angle, index * 0.9); if (point.X * point.X + point.Y * point.Y < 1.12) continue;
            double sx = cx + unit * (point.X * uy - point.Y * ux), sy = cy + unit * (point.X * ux + point.Y * uy);
            dc.DrawText(fragments[index % fragments.Length], new Point(Snap(sx), Snap(sy - lineSize * 0.55)));
        }
        dc.Pop();
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc); Size s = RenderSize; if (s.Width <= 1 || s.Height <= 1) return;
        Prepare(s); dc.DrawDrawing(sky);
        // A reduced-motion frame is fixed at t = 1.30, when the code wall is still visible and
        // characters are falling.
        double t = staticFrame ? 1.30 : clock.Elapsed.TotalSeconds % Cycle;
        // unit fits the scene to the smaller dimension: 1240 × 540 gives min(100, 100) = 100.
        double cx = s.Width * 0.515, cy = s.Height * 0.385, unit = Math.Min(s.Width / 12.4, s.Height / 5.4);
        // The disk vanishes between 16.35 and 16.90 s and returns through quench over the last 2.5
        // s.
        double quench = Smooth(Cycle - 2.5, Cycle, t), disk = 1.0 - Smooth(16.35, 16.90, t) + quench;
        double scale = 0.78 + 0.22 * Smooth(0.0, 0.76, t) + 0.07 * Smooth(11.0, 15.0, t);
        // Scale is 0.78 at t = 0 and 1.07 by 15 s. The collapse takes it to about 0.021, and
        // quench lifts it to about 0.78 at 30 s, matching the start of the loop.
        scale *= 1.0 - 0.98 * Smooth(16.35, 16.88, t); scale += 0.76 * quench;
        CodeWall(dc, s, t, cx, cy, unit); Infall(dc, s, t, cx, cy, unit);
        Disk(dc, t, cx, cy, unit, scale, disk); FallingType(dc, t, cx, cy, unit * scale, disk);
        double galaxyStrength = Smooth(16.86, 17.65, t) * (1.0 - Smooth(25.5, 28.5, t));
        if (galaxyStrength > 0.001)
        {
            // stage grows the galaxy from nothing at 16.84 s to full size at 18.10 s, then shrinks
            // it to 8 percent by 28.65 s.
            double stage = Smooth(16.84, 18.10, t) * (1.0 - 0.92 * Smooth(23.8, 28.65, t));
            dc.PushOpacity(galaxyStrength); dc.PushTransform(new TranslateTransform(cx, cy)); dc.PushTransform(new RotateTransform(-12.0));
            // Unequal x and y scales flatten the galaxy into a tilted ellipse, and the inner
            // rotation spins it at 9 degrees per second.
            dc.PushTransform(new ScaleTransform(unit * 1.22 * stage, unit * 0.69 * stage)); dc.PushTransform(new RotateTransform((t - 17.0) * 9.0));
            galaxy.Paint(dc, unit * 1.22 * fontDpi, StableForCaching); dc.Pop(); dc.Pop(); dc.Pop(); dc.Pop(); dc.Pop();
        }
        // A Gaussian pulse centred on the disk collapse. It is skipped more than about 0.5 s away
        // from 16.90, where it falls below 0.006.
        double flash = Math.Exp(-Math.Pow((t - 16.90) / 0.22, 2.0));
        if (flash > 0.006) { dc.PushOpacity(flash * 0.83); dc.DrawEllipse(Flash, null, new Point(cx, cy), unit * (2.4 + 2.0 * flash), unit * (1.30 + 1.65 * flash)); dc.Pop(); }
    }
}
}
