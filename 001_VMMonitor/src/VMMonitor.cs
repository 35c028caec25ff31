/*
 * Builds a WPF panel that shows a textured 3-D globe and marks an approximate network region read
 * from a request dictionary. Region.From turns the "network_region" entry into coordinates and a
 * label. The constructor stacks a dust-and-halo backdrop, a Viewport3D holding a shared frozen
 * sphere, the ring overlay, a gradient veil and captions. StartFlight animates two dependency
 * properties, Flight and Orbit, and every change to them runs Position, which turns them into
 * globe rotation, camera zoom and the overlay's projection.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;

namespace VMMonitor {
    /// <summary>
    /// Immutable record pairing a display name and color with a function that reads one number from
    /// a data dictionary; Detailed defaults to false.
    /// </summary>
    sealed class Series {
        public readonly string Name, Color;
        public readonly Func<Dictionary<string, object>, double> Read;
        public readonly bool Detailed;

        public Series(string name, string color, Func<Dictionary<string, object>, double> read, bool detailed = false) {
            Name = name; Color = color; Read = read; Detailed = detailed;
        }
    }

    // Earth seen from deep space, textured with the Blue Marble image. The ring marks the
    // device's approximate IP region.
    sealed class PhoneOrbitMap : Grid {
        const double Degree = Math.PI / 180;
        /// <summary>
        /// Runs from 0 (zoomed out) to 1 (settled). The default of 1 means the panel rests at the
        /// zoomed-in view whenever no animation is running, and the callback repositions on every
        /// animated frame.
        /// </summary>
        static readonly DependencyProperty Flight = DependencyProperty.Register(
            "Flight", typeof(double), typeof(PhoneOrbitMap), new PropertyMetadata(1.0, delegate(DependencyObject d, DependencyPropertyChangedEventArgs e) { ((PhoneOrbitMap)d).Position(); }));
        /// <summary>
        /// A repeating 0..1 phase: without a region it drives a full turn of longitude, with one it
        /// drives the ring pulse.
        /// </summary>
        static readonly DependencyProperty Orbit = DependencyProperty.Register(
            "Orbit", typeof(double), typeof(PhoneOrbitMap), new PropertyMetadata(0.0, delegate(DependencyObject d, DependencyPropertyChangedEventArgs e) { ((PhoneOrbitMap)d).Position(); }));
        /// <summary>
        /// Built once for the type and frozen, so every panel shares the same mesh and texture.
        /// </summary>
        static readonly Model3DGroup Earth = MakeEarth();
        sealed class Region {
            public string Name, Scope;
            public double Latitude, Longitude, RadiusKm;
            /// <summary>
            /// NaN fails both comparisons, so Located is false for any region whose coordinates
            /// were not set.
            /// </summary>
            public bool Located { get { return Math.Abs(Latitude) <= 90 && Math.Abs(Longitude) <= 180; } }

            public static Region From(Dictionary<string, object> request) {
                object value;
                // A missing key or a value that is not a dictionary yields an empty dictionary
                // rather than null.
                Dictionary<string, object> info = request.TryGetValue("network_region", out value)
                    ? (value as Dictionary<string, object>) ?? new Dictionary<string, object>()
                    : new Dictionary<string, object>();
                string scope = Data.L(info, "scope", "");
                bool located = scope == "internet";
                // Only the "internet" scope takes coordinates; "lan" and any other scope keep NaN
                // and so are never Located. RadiusKm is read for every scope.
                return new Region {
                    Scope = scope,
                    Name = located ? Data.L(info, "label", "Регион не определён") : scope == "lan" ? "Локальная сеть" : "Регион не определён",
                    Latitude = located ? Data.N(info, "latitude", double.NaN) : double.NaN,
                    Longitude = located ? Data.N(info, "longitude", double.NaN) : double.NaN,
                    RadiusKm = Data.N(info, "accuracy_km", double.NaN)
                };
            }
        }

        // Photographic dust, graduated atmospheric lighting, and a mark drawn over the 3-D
        // globe: an orthographic camera is a plane of pixels, so both projections coincide.
        sealed class Space : FrameworkElement {
            /// <summary>
            /// Globe radius in pixels, set by Position; 0 until the first layout.
            /// </summary>
            public double Radius;
            static readonly Brush Dust = Look.Brush("#89A2BBC5");
            static readonly RadialGradientBrush Air = Atmosphere();

            /// <summary>
            /// Clear up to 0.89 of the brush radius, brightest at 0.94, then clear at the edge.
            /// Drawn at 1.06×Radius, the peak lands at about 0.996 of the globe radius, just at its
            /// rim.
            /// </summary>
            static RadialGradientBrush Atmosphere() {
                RadialGradientBrush value = new RadialGradientBrush {GradientStops = {
                    new GradientStop(Color.FromArgb(0, 45, 116, 162), 0), new GradientStop(Color.FromArgb(25, 61, 150, 196), .89),
                    new GradientStop(Color.FromArgb(132, 103, 190, 221), .94), new GradientStop(Color.FromArgb(0, 67, 150, 197), 1)}};
                value.Freeze();
                return value;
            }

            protected override void OnRender(DrawingContext dc) {
                // Positions come from fixed formulas over i, so the 105 dots never move between
                // frames and only scale with size. For i=1, x = 452/1021 ≈ 0.44 of the width.
                // Every seventh dot is drawn larger.
                for (int i = 0; i < 105; i++) {
                    double x = ((i * 433 + i * i * 19) % 1021) / 1021.0 * ActualWidth;
                    double y = ((i * 71 + i * i * 37) % 557) / 557.0 * ActualHeight;
                    double size = i % 7 == 0 ? .85 : .45;
                    dc.DrawEllipse(Dust, null, new Point(x, y), size, size);
                }
                // The halo is skipped before layout and once zoom makes the globe radius exceed
                // 0.52 of the panel diagonal.
                if (Radius > 0 && Radius < Math.Sqrt(ActualWidth * ActualWidth + ActualHeight * ActualHeight) * .52)
                    dc.DrawEllipse(Air, null, new Point(ActualWidth / 2, ActualHeight / 2), Radius * 1.06, Radius * 1.06);
            }
        }

        sealed class Overlay : FrameworkElement {
            static readonly Pen Ring = new Pen(Look.Brush("#9BF4D2"), 1.4);
            static readonly Brush Area = Look.Brush("#3E70E9B3");
            readonly Region region;
            double lon, lat, pixels, phase;

            public Overlay(Region value) { region = value; IsHitTestVisible = false; }
            /// <summary>
            /// Stores the view's center longitude and latitude, the globe's pixel radius and the
            /// Orbit phase, then requests a redraw.
            /// </summary>
            public void Show(double longitude, double latitude, double scale, double t) {
                lon = longitude; lat = latitude; pixels = scale; phase = t; InvalidateVisual();
            }

            protected override void OnRender(DrawingContext dc) {
                // Nothing is drawn for an unlocated region or before the first Show.
                if (!region.Located || pixels == 0) return;
                // Applies the same turns as the 3-D transform, longitude about the vertical axis
                // and then latitude about the horizontal one. A region at the view center (lo=0,
                // la=ca) gives x=0, y=0, depth=1.
                double la = region.Latitude * Degree, lo = (region.Longitude - lon) * Degree, ca = lat * Degree;
                double x = Math.Cos(la) * Math.Sin(lo);
                double y = Math.Sin(la) * Math.Cos(ca) - Math.Cos(la) * Math.Cos(lo) * Math.Sin(ca);
                double depth = Math.Sin(la) * Math.Sin(ca) + Math.Cos(la) * Math.Cos(lo) * Math.Cos(ca);
                // Points on the far hemisphere are hidden.
                if (depth <= 0) return;
                // Screen y grows downward, so the projected y is subtracted.
                Point center = new Point(ActualWidth / 2 + x * pixels, ActualHeight / 2 - y * pixels);
                // km/6371 is the arc angle on the Earth's radius, and its sine times the pixel
                // radius is the on-screen size. A missing or NaN radius falls back to 50 km. For
                // example, 100 km at a 200 px globe gives about 3 px, which the 12 px floor
                // raises.
                double km = region.RadiusKm > 0 ? region.RadiusKm : 50, arc = Math.Max(12, pixels * Math.Sin(Math.Min(Math.PI / 2, km / 6371)));
                // Scaling the vertical radius by depth flattens the mark as it nears the globe's
                // edge.
                dc.DrawEllipse(Area, Ring, center, arc, arc * depth);
                // Over each Orbit cycle the pulse grows from 1× to 1.7× the mark while its opacity
                // falls from 0.65 to 0.
                double wave = arc * (1 + .7 * phase);
                dc.PushOpacity(.65 * (1 - phase));
                dc.DrawEllipse(null, Ring, center, wave, wave * depth);
                dc.Pop();
            }
        }

        readonly Overlay overlay;
        readonly Region region;
        /// <summary>
        /// The globe has radius 1. Width is the visible span in world units, so ActualWidth / Width
        /// gives pixels per unit, which equals the globe radius in pixels.
        /// </summary>
        readonly OrthographicCamera camera = new OrthographicCamera(new Point3D(0, 0, 4), new Vector3D(0, 0, -1), new Vector3D(0, 1, 0), 4);
        /// <summary>
        /// Added to the transform group before latitude, which matches the order of the overlay's
        /// math.
        /// </summary>
        readonly AxisAngleRotation3D longitude = new AxisAngleRotation3D(new Vector3D(0, 1, 0), 0);
        readonly AxisAngleRotation3D latitude = new AxisAngleRotation3D(new Vector3D(1, 0, 0), 0);
        readonly Space backdrop = new Space();

        public PhoneOrbitMap(Dictionary<string, object> request) {
            region = Region.From(request);
            Height = 240; ClipToBounds = true; Background = Look.Brush("#091723");
            Viewport3D viewport = new Viewport3D {Camera = camera, IsHitTestVisible = false, ClipToBounds = true};
            Transform3DGroup transform = new Transform3DGroup();
            transform.Children.Add(new RotateTransform3D(longitude)); transform.Children.Add(new RotateTransform3D(latitude));
            viewport.Children.Add(new ModelVisual3D {Content = Earth, Transform = transform});
            Model3DGroup light = new Model3DGroup();
            light.Children.Add(new AmbientLight(Color.FromRgb(188, 203, 213)));
            light.Children.Add(new DirectionalLight(Color.FromRgb(120, 129, 134), new Vector3D(.6, -.45, -1)));
            viewport.Children.Add(new ModelVisual3D {Content = light});
            // Child order sets the stacking: backdrop below the globe, overlay above it, and the
            // veil and labels on top.
            overlay = new Overlay(region); Children.Add(backdrop); Children.Add(viewport); Children.Add(overlay);
            // Shades the top edge, fading to clear by 25%, then stays clear to 65% and darkens
            // toward the bottom, behind the caption and the details row.
            LinearGradientBrush veil = new LinearGradientBrush {StartPoint = new Point(0, 0), EndPoint = new Point(0, 1)};
            veil.GradientStops.Add(new GradientStop(Color.FromArgb(149, 5, 19, 28), 0));
            veil.GradientStops.Add(new GradientStop(Color.FromArgb(0, 5, 19, 28), .25));
            veil.GradientStops.Add(new GradientStop(Color.FromArgb(0, 3, 12, 17), .65));
            veil.GradientStops.Add(new GradientStop(Color.FromArgb(205, 3, 12, 17), 1));
            veil.Freeze();
            Children.Add(new Border {Background = veil, IsHitTestVisible = false});
            TextBlock caption = Look.Label("Регион подключения по IP", 14, "#EFFEF8", true);
            caption.HorizontalAlignment = HorizontalAlignment.Left; caption.VerticalAlignment = VerticalAlignment.Top;
            caption.Margin = new Thickness(14, 10, 10, 0); Children.Add(caption);
            Grid details = new Grid {Margin = new Thickness(14, 0, 14, 10), VerticalAlignment = VerticalAlignment.Bottom};
            details.ColumnDefinitions.Add(new ColumnDefinition()); details.ColumnDefinitions.Add(new ColumnDefinition {Width = GridLength.Auto});
            TextBlock name = Look.Label(region.Name, 15, "#E5F8F1", true); name.TextWrapping = TextWrapping.Wrap;
            details.Children.Add(name);
            TextBlock provider = Look.Label(region.Scope == "internet" ? "NASA · Blue Marble   /   DB-IP.com" : "NASA · Blue Marble", 10, "#B8C9CA", false);
            provider.HorizontalAlignment = HorizontalAlignment.Right; Grid.SetColumn(provider, 1); details.Children.Add(provider);
            Children.Add(details);
            AutomationProperties.SetName(this, caption.Text + " · " + region.Name);
            // A static event keeps a reference to its handler, so the handler is removed on
            // Unloaded and the animations are cleared there too.
            Loaded += delegate { SystemParameters.StaticPropertyChanged += MotionChanged; StartFlight(); };
            Unloaded += delegate { SystemParameters.StaticPropertyChanged -= MotionChanged; BeginAnimation(Flight, null); BeginAnimation(Orbit, null); };
            IsVisibleChanged += delegate { StartFlight(); };
            // The rounded clip is rebuilt for the new size, and Position reruns because the zoom
            // depends on the aspect ratio.
            SizeChanged += delegate(object sender, SizeChangedEventArgs e) { Clip = new RectangleGeometry(new Rect(e.NewSize), 12, 12); Position(); };
        }

        /// <summary>
        /// The text depends only on the region's scope.
        /// </summary>
        public string Report { get {
            if (region.Scope == "lan") return "Телефон подключается по локальной сети. Публичный регион недоступен.";
            if (region.Scope == "internet") return "Примерный регион выхода в интернет. При VPN здесь может быть город его сервера.";
            return "Для этого подключения нет данных о регионе.";
        } }

        /// <summary>
        /// Restarts or stops the motion when the system's client-area animation setting flips.
        /// </summary>
        void MotionChanged(object sender, PropertyChangedEventArgs e) { if (e.PropertyName == "ClientAreaAnimation") StartFlight(); }

        // Fly out, settle in, then a slow world tour. With motion reduced: one resting frame.
        void StartFlight() {
            // Clearing both first restarts any run from zero. When animation is off, the values
            // fall back to Flight=1 and Orbit=0, which is the resting frame.
            BeginAnimation(Flight, null); BeginAnimation(Orbit, null);
            if (IsLoaded && IsVisible && SystemParameters.ClientAreaAnimation) {
                // FillBehavior.Stop returns Flight to its base value of 1, which equals the
                // animation's end, so nothing jumps when it ends.
                if (region.Located)
                    BeginAnimation(Flight, new DoubleAnimation(0, 1, TimeSpan.FromSeconds(2.2)) {
                        EasingFunction = new CubicEase {EasingMode = EasingMode.EaseInOut}, FillBehavior = FillBehavior.Stop});
                // The cycle is 68 s for one slow turn when there is no region, or 4 s per ring
                // pulse when there is one; 20 fps is enough for either.
                DoubleAnimation tour = new DoubleAnimation(0, 1, TimeSpan.FromSeconds(region.Located ? 4 : 68)) {RepeatBehavior = RepeatBehavior.Forever};
                Timeline.SetDesiredFrameRate(tour, 20);
                BeginAnimation(Orbit, tour);
            }
            // Called directly so a still frame is drawn even when no animation starts.
            Position();
        }

        void Position() {
            // Skipped until the overlay exists and layout has given the panel a size.
            if (overlay == null || ActualWidth <= 0 || ActualHeight <= 0) return;
            double flight = (double)GetValue(Flight), t = (double)GetValue(Orbit);
            // A located view starts 46° west and at latitude 14, then eases onto the region. For a
            // region at 55°, 37°: at Flight 0.5 the center is at 14° longitude, 34.5° latitude.
            double lon = region.Located ? region.Longitude - 46 * (1 - flight) : 8 + t * 360;
            double lat = region.Located ? region.Latitude + (14 - region.Latitude) * (1 - flight) : 19;
            longitude.Angle = -lon; latitude.Angle = lat;
            // Rest width keeps the 2-unit globe in view and widens with aspect ratio. The located
            // zoom moves geometrically from rest to 1.32. For a 600×240 panel, rest is 5.375
            // (globe radius ≈112 px), and at Flight 1 the radius is ≈455 px.
            double rest = Math.Max(2.12, 2.15 * ActualWidth / ActualHeight), width = region.Located ? rest * Math.Pow(1.32 / rest, flight) : rest;
            camera.Width = width; backdrop.Radius = ActualWidth / width;
            backdrop.InvalidateVisual(); overlay.Show(lon, lat, ActualWidth / width, t);
        }

        /// <summary>
        /// OnLoad caching decodes the image inside the using block, so the bitmap does not depend
        /// on the stream after it closes. The mesh is 49 rows by 97 columns of vertices, and the
        /// column at u=1 repeats u=0 so the texture meets at the seam. Normals equal positions on a
        /// unit sphere.
        /// </summary>
        static Model3DGroup MakeEarth() {
            BitmapImage source = new BitmapImage();
            using (Stream image = typeof(PhoneOrbitMap).Assembly.GetManifestResourceStream("pair-earth.jpg")) {
                source.BeginInit(); source.CacheOption = BitmapCacheOption.OnLoad; source.StreamSource = image; source.EndInit(); source.Freeze();
            }
            ImageBrush skin = new ImageBrush(source) {Stretch = Stretch.Fill}; skin.Freeze();
            MeshGeometry3D geometry = new MeshGeometry3D();
            for (int step = 0; step <= 48; step++) {
                // v=0 is the north pole at the top of the texture, and latitude falls to -90 at
                // v=1.
                double v = step / 48.0, lat = (90 - 180 * v) * Degree;
                for (int part = 0; part <= 96; part++) {
                    double u = part / 96.0, lon = (u * 360 - 180) * Degree;
                    double x = Math.Cos(lat)*Math.Sin(lon), y = Math.Sin(lat), z = Math.Cos(lat)*Math.Cos(lon);
                    geometry.Positions.Add(new Point3D(x, y, z)); geometry.Normals.Add(new Vector3D(x, y, z));
                    geometry.TextureCoordinates.Add(new Point(u, v));
                    // Rows are 97 vertices long, so b is the vertex below a. Each quad becomes two
                    // triangles; for a=0 these are (0,97,1) and (1,97,98).
                    if (step != 48 && part != 96) { int a = step*97+part, b = a+96+1;
                        geometry.TriangleIndices.Add(a); geometry.TriangleIndices.Add(b); geometry.TriangleIndices.Add(a+1);
                        geometry.TriangleIndices.Add(a+1); geometry.TriangleIndices.Add(b); geometry.TriangleIndices.Add(b+1);
                    }
                }
            }
            Model3DGroup group = new Model3DGroup {Children = { new GeometryModel3D(geometry, new DiffuseMaterial(skin)) }};
            group.Freeze(); return group;
        }
    }
}
