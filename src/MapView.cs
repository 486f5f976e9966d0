/*
 * Shows a draggable, zoomable web-mercator tile map on a canvas, lets the user click to choose a
 * point, and hosts it in a dialog that returns the chosen coordinates and an optional place name.
 * The view stores its centre in world pixels at zoom zero, so each redraw multiplies by 2^zoom to
 * work out which 256-pixel tiles cover the visible area. Missing tiles are read from a disk cache
 * or downloaded on pool threads, then decoded on the UI thread into a shared bitmap cache, after
 * which Draw runs again to fill the waiting images. A pick updates Lat and Lng and raises Picked,
 * which the window uses to refresh its coordinate and nearest-city line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace Miqat
{
    // خرائط السحب والتكبير المجانية. الخرائط لا تحتاج موقعاً مسبقاً،
    // وتعطي أي مكان في العالم بضغطة واحدة.
    public class MapView : Canvas
    {
        /// <summary>
        /// Decoded tiles shared by every MapView, keyed by layer-zoom-x-y; when a new tile arrives
        /// and the count is over 600 the whole cache is emptied rather than trimmed.
        /// </summary>
        static readonly Dictionary<string, BitmapImage> memory = new Dictionary<string, BitmapImage>();

        /// <summary>
        /// Keys whose fetch is in flight, so repeated Draw calls during a drag do not queue the
        /// same tile twice; it is added in Fetch (called from Draw) and removed in the dispatched
        /// callback, both on the UI thread.
        /// </summary>
        static readonly HashSet<string> pending = new HashSet<string>();
        /// <summary>
        /// Caps concurrent network downloads at six; reads from the disk cache do not take a slot.
        /// </summary>
        static readonly System.Threading.Semaphore gate = new System.Threading.Semaphore(6, 6);

        /// <summary>
        /// Tile is both the pixel size of one tile and the world width at zoom zero; only ZoomBy
        /// clamps to MinZoom..MaxZoom, while the constructor and CenterOn take the zoom as given.
        /// </summary>
        const int Tile = 256, MinZoom = 3, MaxZoom = 18;
        /// <summary>
        /// cx is left unbounded because panning can run past the world edge, and Draw wraps tile
        /// columns instead; dragging keeps cy within 0..Tile.
        /// </summary>
        double cx, cy;          // مركز المشهد بالبكسل عند المستوى صفر
        int zoom;
        string layer = "sat";
        /// <summary>
        /// down is the press point used for the click-versus-drag threshold; last is the previous
        /// mouse position, so each move pans only by the step since then.
        /// </summary>
        Point down, last;
        bool dragging, moved;
        /// <summary>
        /// Keyed by tile key plus "@" and the unwrapped column, so the same tile shown in two world
        /// repetitions gets two separate images.
        /// </summary>
        readonly Dictionary<string, Image> shown = new Dictionary<string, Image>();
        readonly FrameworkElement marker;

        /// <summary>
        /// The picked location, not the view centre; it changes only in the constructor, CenterOn
        /// and Pick.
        /// </summary>
        public double Lat, Lng;

        public event Action Picked;
        /// <summary>
        /// Raised after each finished fetch with true when no usable tile was obtained and false
        /// when one loaded.
        /// </summary>
        public event Action<bool> Status;

        public MapView(double lat, double lng, int startZoom)
        {
            Lat = lat; Lng = lng;
            zoom = startZoom;
            // Converts the start point to zoom-zero pixels so the map opens centred on it.
            cx = X(lng); cy = Y(lat);
            Background = Ui.Hex("#1C3150");
            ClipToBounds = true;
            Cursor = Cursors.Hand;
            // Forces left-to-right so canvas coordinates and pan direction are not mirrored when
            // the view sits in a right-to-left window.
            FlowDirection = System.Windows.FlowDirection.LeftToRight;

            // The marker ignores hit testing so a press on the pin still reaches the canvas for
            // dragging or picking.
            var m = new Grid { Width = 40, Height = 40, IsHitTestVisible = false };
            // دبوس معكوس للموقع المختار، شكل العلامات التي يعرفها أي مستخدم للخريطة
            var pin = new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse("M20,39 C20,39 7,25 7,15 A13,13 0 0 1 33,15 C33,25 20,39 20,39 Z"),
                Fill = Ui.Hex("#E5484D"), Stroke = Brushes.White, StrokeThickness = 2
            };
            var dot = new Ellipse { Width = 9, Height = 9, Fill = Brushes.White,
                Margin = new Thickness(0, 10, 0, 0), VerticalAlignment = VerticalAlignment.Top };
            m.Children.Add(pin); m.Children.Add(dot);
            marker = m;
            // Z index 10 keeps the pin above every tile image, which use their layer index 0 to 2.
            Panel.SetZIndex(marker, 10);
            Children.Add(marker);

            // The first draw waits for a size, since Draw does nothing while the width is below
            // one pixel.
            SizeChanged += delegate { Draw(); };
        }

        // قياس web mercator الشائع: x خطي في الطول، y لوغاريتمية لأن الخرائط تتشوه قرب القطبين
        static double X(double lng) { return (lng + 180.0) / 360.0 * Tile; }
        static double Y(double lat)
        {
            // Clamping to ±85 keeps tan and 1/cos finite and keeps y close to the square world's
            // top and bottom edges.
            lat = Math.Max(-85.0, Math.Min(85.0, lat));
            double r = lat * Math.PI / 180.0;
            // Example: lat 0 gives r 0, tan 0 + 1/cos 0 = 1, log 1 = 0, so y = (1 − 0) / 2 × 256 =
            // 128, the vertical middle of the world.
            return (1 - Math.Log(Math.Tan(r) + 1 / Math.Cos(r)) / Math.PI) / 2 * Tile;
        }
        static double LngOf(double x) { return x / Tile * 360.0 - 180.0; }
        /// <summary>
        /// Inverse of Y; y 128 gives sinh 0 = 0 and so latitude 0.
        /// </summary>
        static double LatOf(double y) { return Math.Atan(Math.Sinh(Math.PI * (1 - 2 * y / Tile))) * 180.0 / Math.PI; }

        /// <summary>
        /// Tile keys begin with the layer name, so after a switch Draw no longer needs the old
        /// layer's images and removes them.
        /// </summary>
        public string Layer { get { return layer; } set { layer = value; Draw(); } }

        public void ZoomBy(int d, Point? around)
        {
            // Nothing happens when the clamped level equals the current one, for example a
            // wheel-out at MinZoom.
            int z = Math.Max(MinZoom, Math.Min(MaxZoom, zoom + d));
            if (z == zoom) return;
            Point a = around ?? new Point(ActualWidth / 2, ActualHeight / 2);
            // التكبير يجب أن يبقي النقطة تحت المؤشر في مكانها
            double s1 = Math.Pow(2, zoom), s2 = Math.Pow(2, z);
            // Example: going from zoom 12 to 13 with the cursor 100 px right of centre, the point
            // under it is cx + 100/4096; the new cx is that minus 100/8192, so the same world
            // point stays under the cursor.
            double px = cx + (a.X - ActualWidth / 2) / s1, py = cy + (a.Y - ActualHeight / 2) / s1;
            cx = px - (a.X - ActualWidth / 2) / s2;
            cy = py - (a.Y - ActualHeight / 2) / s2;
            zoom = z;
            Draw();
        }

        public void CenterOn(double lat, double lng, int z)
        {
            // The marker and the view centre both move to the new point; z is not clamped here.
            Lat = lat; Lng = lng; cx = X(lng); cy = Y(lat); zoom = z;
            Draw();
        }

        /// <summary>
        /// The array order becomes each tile's z index, so the overlays draw above the imagery.
        /// </summary>
        string[] Layers()
        {
            // وضع القمر الصناعي يضع فوقه طبقتي الطرق والأسماء الشفافتين، وإلا ضاعت
            // أسماء المدن والأحياء
            if (layer == "street") return new[] { "street" };
            return new[] { "sat", "roads", "names" };
        }

        // Esri للأقمار الصناعية والطرق وأسماء المدن، مجاناً وبلا مفتاح، وOpenStreetMap للشوارع
        static string Url(string l, int z, int x, int y)
        {
            // The imagery and overlay services take the path as z/y/x, while the street service
            // below uses z/x/y with a file extension.
            string p = z + "/" + y + "/" + x;
            if (l == "sat")
                return "https://server.arcgisonline.com/ArcGIS/rest/services/World_Imagery/MapServer/tile/" + p;
            if (l == "roads")
                return "https://server.arcgisonline.com/ArcGIS/rest/services/Reference/World_Transportation/MapServer/tile/" + p;
            if (l == "names")
                return "https://server.arcgisonline.com/ArcGIS/rest/services/Reference/World_Boundaries_and_Places/MapServer/tile/" + p;
            return "https://tile.openstreetmap.org/" + z + "/" + x + "/" + y + ".png";
        }

        void Draw()
        {
            // Skipped until layout has given the canvas a width.
            if (ActualWidth < 1) return;
            double s = Math.Pow(2, zoom);
            // ركن الرؤية الأيسر العلوي بالبكسل عند هذا المستوى
            double ox = cx * s - ActualWidth / 2, oy = cy * s - ActualHeight / 2;
            // n is the number of tiles across and down at this zoom.
            int n = 1 << zoom;
            var need = new HashSet<string>();

            var layers = Layers();
            // Column i may be negative or reach n when the view crosses the world's side edge; row
            // j is held to 0..n−1 because there is no vertical wrap.
            for (int i = (int)Math.Floor(ox / Tile); i * Tile < ox + ActualWidth; i++)
                for (int j = Math.Max(0, (int)Math.Floor(oy / Tile)); j < n && j * Tile < oy + ActualHeight; j++)
                {
                    for (int k = 0; k < layers.Length; k++)
                    {
                        // Example: n = 8 and i = −1 give ((−1 % 8) + 8) % 8 = 7, the last column.
                        int x = ((i % n) + n) % n;     // اللفّ الطولي، أما العمودي فلا يلتفّ
                        string key = layers[k] + "-" + zoom + "-" + x + "-" + j;
                        // need lists every image position still visible; anything else in shown is
                        // removed below.
                        need.Add(key + "@" + i);
                        Image img;
                        if (!shown.TryGetValue(key + "@" + i, out img))
                        {
                            // The extra half pixel overlaps neighbouring tiles to hide hairline
                            // seams after rounding.
                            img = new Image { Width = Tile + 0.5, Height = Tile + 0.5, Tag = key };
                            Panel.SetZIndex(img, k);
                            shown[key + "@" + i] = img;
                            Children.Add(img);
                            // Fetch returns at once if the tile is already decoded or in flight;
                            // the line below then fills a cached tile straight away.
                            Fetch(key, Url(layers[k], zoom, x, j));
                        }
                        // Also fills images created while their tile was pending, because the
                        // fetch callback calls Draw after storing the bitmap.
                        if (img.Source == null && memory.ContainsKey(key)) img.Source = memory[key];
                        // Positions are rounded to whole pixels so tiles line up without blurring.
                        Canvas.SetLeft(img, Math.Round(i * Tile - ox)); Canvas.SetTop(img, Math.Round(j * Tile - oy));
                    }
                }

            // Keys are gathered first because shown cannot be changed while it is being
            // enumerated.
            var drop = new List<string>();
            foreach (var k in shown.Keys) if (!need.Contains(k)) drop.Add(k);
            foreach (var k in drop) { Children.Remove(shown[k]); shown.Remove(k); }

            // Example: X(Lng) = 100 and cx = 612 give round(512/256) = 2, so mx = 612 and the pin
            // is drawn on the world copy nearest the centre.
            double mx = X(Lng) + Math.Round((cx - X(Lng)) / Tile) * Tile;   // نسخة العالم الظاهرة بعد اللفّ
            // The offsets 20 and 39 match the pin tip in the path data, so the tip, not the box
            // corner, sits on the point.
            Canvas.SetLeft(marker, mx * s - ox - 20);
            Canvas.SetTop(marker, Y(Lat) * s - oy - 39);
        }

        void Fetch(string key, string url)
        {
            if (memory.ContainsKey(key) || pending.Contains(key)) return;
            pending.Add(key);
            // The dispatcher is taken on the UI thread so the pool thread can post its result
            // back.
            var ui = Dispatcher;
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                byte[] data = null;
                // One file per tile key in a tiles folder under the data directory.
                string file = System.IO.Path.Combine(Store.DataDir, "tiles", key + ".bin");
                try
                {
                    // A disk copy younger than 60 days is reused; a missing or older file is
                    // downloaded and rewritten.
                    if (File.Exists(file) && (DateTime.UtcNow - File.GetLastWriteTimeUtc(file)).TotalDays < 60)
                        data = File.ReadAllBytes(file);
                    else
                    {
                        // The semaphore is held only around the network call and is released even
                        // if it throws.
                        gate.WaitOne();
                        try { data = Download(url); } finally { gate.Release(); }
                        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file));
                        File.WriteAllBytes(file, data);
                    }
                }
                catch (Exception ex) { Store.Log("map: " + ex.Message); }
                // pending, memory and the images are touched only inside this callback, on the UI
                // thread.
                ui.BeginInvoke((Action)delegate
                {
                    pending.Remove(key);
                    if (data != null)
                    {
                        try
                        {
                            var b = new BitmapImage();
                            b.BeginInit();
                            // OnLoad decodes the whole stream now, and Freeze lets the same bitmap
                            // be shared by several images.
                            b.CacheOption = BitmapCacheOption.OnLoad;
                            b.StreamSource = new MemoryStream(data);
                            b.EndInit();
                            b.Freeze();
                            // A simple size bound: the whole cache is dropped once it grows past
                            // 600 tiles.
                            if (memory.Count > 600) memory.Clear();
                            memory[key] = b;
                        }
                        catch (Exception ex)
                        {
                            Store.Log("tile: " + ex.Message);
                            // Bytes that fail to decode are reported as a failed tile.
                            data = null;
                        }
                    }
                    // Each fetch reports its result, so a later success hides a warning raised by
                    // an earlier failure.
                    if (Status != null) Status(data == null);
                    // Redraws so images created while this tile was pending receive it.
                    if (data != null) Draw();
                });
            });
        }

        /// <summary>
        /// Reads the whole response body into memory; a failed request or a 12-second timeout
        /// throws to the caller.
        /// </summary>
        public static byte[] Download(string url)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.UserAgent = "Miqat/1.0.16"; req.Timeout = 12000;
            using (var r = req.GetResponse()) using (var s = r.GetResponseStream())
            using (var m = new MemoryStream()) { s.CopyTo(m); return m.ToArray(); }
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            // Capturing the mouse keeps the drag going when the pointer leaves the canvas.
            down = last = e.GetPosition(this); dragging = true; moved = false;
            CaptureMouse();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (!dragging) return;
            Point now = e.GetPosition(this);
            // More than 5 px of combined horizontal and vertical movement from the press turns it
            // into a drag; once set, moved stays true until the next press.
            if (Math.Abs(now.X - down.X) + Math.Abs(now.Y - down.Y) > 5) moved = true;
            if (moved)
            {
                double s = Math.Pow(2, zoom);
                // Screen pixels are divided by 2^zoom to convert them to zoom-zero units before
                // moving the centre.
                cx -= (now.X - last.X) / s;
                cy = Math.Max(0, Math.Min(Tile, cy - (now.Y - last.Y) / s));
                Draw();
            }
            last = now;
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            if (!dragging) return;
            dragging = false; ReleaseMouseCapture();
            // A press that became a drag does not pick a point.
            if (moved) return;
            Pick(e.GetPosition(this));
        }

        public void Pick(Point p)
        {
            double s = Math.Pow(2, zoom);
            // Converts the screen point to zoom-zero world pixels relative to the view centre.
            double x = cx + (p.X - ActualWidth / 2) / s, y = cy + (p.Y - ActualHeight / 2) / s;
            // Example: after panning past the edge LngOf gives 200, and (200 + 540) % 360 − 180 =
            // −160, the same meridian.
            Lng = ((LngOf(x) + 540) % 360) - 180;   // الخريطة تلتفّ طولياً
            Lat = LatOf(y);
            Draw();
            if (Picked != null) Picked();
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            // One zoom level per wheel event, whatever the size of Delta.
            ZoomBy(e.Delta > 0 ? 1 : -1, e.GetPosition(this));
            e.Handled = true;
        }
    }

    /// <summary>
    /// Modal dialog around a MapView; after a true DialogResult the caller reads Lat, Lng and
    /// PlaceName.
    /// </summary>
    public class MapWindow : Window
    {
        readonly MapView map;
        readonly TextBox name = new TextBox();

        public double Lat { get { return map.Lat; } }
        public double Lng { get { return map.Lng; } }
        public string PlaceName { get { return name.Text.Trim(); } }

        public MapWindow(double lat, double lng)
        {
            Ui.LoadTheme();
            Title = "اختيار الموقع من الخريطة"; Icon = Ui.Logo();
            // The height is capped to the work area so the dialog fits on short screens.
            Width = 900; Height = Math.Min(700, SystemParameters.WorkArea.Height - 20);
            MinWidth = 600; MinHeight = 440;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = Ui.B("Bg"); FontFamily = new FontFamily("Segoe UI");
            FlowDirection = FlowDirection.RightToLeft;

            // The map opens at zoom 12 on the given point.
            map = new MapView(lat, lng, 12);

            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition());
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var satellite = new RadioButton { Content = "قمر صناعي", IsChecked = true, GroupName = "layer",
                Style = (Style)Ui.Theme["Seg"], Width = 110 };
            var street = new RadioButton { Content = "خريطة", GroupName = "layer",
                Style = (Style)Ui.Theme["Seg"], Width = 90 };
            var source = Ui.T("", 10.5, "Muted", false);
            satellite.Checked += delegate { map.Layer = "sat"; source.Text = "\u200EImagery © Esri, Maxar, Earthstar Geographics"; };
            street.Checked += delegate { map.Layer = "street"; source.Text = "\u200E© OpenStreetMap contributors"; };
            // Set directly because satellite is checked in its initializer, before the Checked
            // handler is attached; the leading mark keeps the Latin text left-to-right inside the
            // right-to-left window.
            source.Text = "\u200EImagery © Esri, Maxar, Earthstar Geographics";

            var layers = new StackPanel { Orientation = Orientation.Horizontal };
            layers.Children.Add(satellite); layers.Children.Add(street);

            var plus = Ui.Button("+", "Btn", delegate { map.ZoomBy(1, null); });
            var minus = Ui.Button("−", "Btn", delegate { map.ZoomBy(-1, null); });
            plus.Width = minus.Width = 40; plus.Padding = minus.Padding = new Thickness(0, 4, 0, 6);
            plus.Margin = new Thickness(0, 0, 8, 0);
            var zoom = new StackPanel { Orientation = Orientation.Horizontal };
            zoom.Children.Add(plus); zoom.Children.Add(minus);

            var top = new StackPanel { Margin = new Thickness(14, 10, 14, 10) };
            top.Children.Add(Ui.Row(layers, zoom));
            top.Children.Add(Ui.Muted("اسحب الخريطة وكبّرها بعجلة الفأرة، ثم اضغط على مكانك بالضبط."));
            grid.Children.Add(top);

            var box = new Grid();
            box.Children.Add(map);
            var warn = new Border
            {
                Background = Ui.Hex("#E6B3261E"), CornerRadius = new CornerRadius(10),
                Padding = new Thickness(14, 8, 14, 8), HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 10, 0, 0),
                Visibility = Visibility.Collapsed,
                Child = new TextBlock
                {
                    Text = "تعذر تحميل الخريطة. تأكد من الإنترنت.", FontSize = 13,
                    Foreground = Brushes.White
                }
            };
            box.Children.Add(warn);
            // The warning follows the most recent tile fetch result.
            map.Status += delegate(bool bad) { warn.Visibility = bad ? Visibility.Visible : Visibility.Collapsed; };
            Grid.SetRow(box, 1);
            grid.Children.Add(box);

            var info = Ui.T("", 13, "Gold", false);
            // Shows the picked coordinates with five decimals in the invariant culture and the
            // nearest city with its distance rounded to whole kilometres; direction marks separate
            // the left-to-right and right-to-left parts.
            Action update = delegate
            {
                double d;
                var c = Cities.Nearest(map.Lat, map.Lng, out d);
                info.Text = "\u200E" + Text.Digits(map.Lat.ToString("0.00000", System.Globalization.CultureInfo.InvariantCulture) + ", "
                    + map.Lng.ToString("0.00000", System.Globalization.CultureInfo.InvariantCulture))
                    + "\u200F    أقرب مدينة: " + c.Name + " (" + Text.Num((int)Math.Round(d)) + " كم)";
            };
            map.Picked += delegate { update(); };
            // Filled once now so the line shows the start point before any pick.
            update();

            // Setting DialogResult closes the modal window.
            var ok = Ui.Button("اختيار هذا الموقع", "BtnPrimary", delegate { DialogResult = true; });
            var cancel = Ui.Button("إلغاء", "Btn", delegate { DialogResult = false; });
            cancel.Margin = new Thickness(0, 0, 8, 0);
            var buttons = new StackPanel { Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(12, 0, 0, 0) };
            buttons.Children.Add(cancel); buttons.Children.Add(ok);

            var bottom = new StackPanel { Margin = new Thickness(14, 8, 14, 10) };
            bottom.Children.Add(info);
            var place = Ui.Row(Ui.Field("اسم المكان (اختياري)", name), buttons);
            place.Margin = new Thickness(0, 6, 0, 4);
            bottom.Children.Add(place);
            bottom.Children.Add(source);
            Grid.SetRow(bottom, 2);
            grid.Children.Add(bottom);

            Content = grid;
            // Escape closes the dialog as a cancel.
            PreviewKeyDown += delegate(object s, KeyEventArgs e) { if (e.Key == Key.Escape) DialogResult = false; };
            Loaded += OnLoaded;
        }

        void OnLoaded(object sender, RoutedEventArgs e)
        {
            Size a = ScreenFit.Area(this);
            // MinHeight is lowered first so it cannot hold Height above the available area; the
            // same is done for the width below.
            if (a.Height > 0 && Height > a.Height - 10) { MinHeight = Math.Min(MinHeight, a.Height - 10); Height = a.Height - 10; }
            if (a.Width > 0 && Width > a.Width - 10) { MinWidth = Math.Min(MinWidth, a.Width - 10); Width = a.Width - 10; }
            ScreenFit.KeepInside(this);
        }

        /// <summary>
        /// Takes the first "http" in the text up to whitespace, accepts only two short-link hosts,
        /// and returns the unescaped address reached after redirects; any other input or a failed
        /// request gives null.
        /// </summary>
        public static string ExpandShortLink(string text)
        {
            int i = text.IndexOf("http", StringComparison.OrdinalIgnoreCase);
            if (i < 0) return null;
            string url = text.Substring(i).Split(new[] { ' ', '\n', '\r', '\t' })[0];
            Uri u;
            if (!Uri.TryCreate(url, UriKind.Absolute, out u)) return null;
            if (u.Host != "maps.app.goo.gl" && u.Host != "goo.gl") return null;
            // الرابط القصير يحوّل إلى رابط خرائط كامل يحوي الإحداثيات
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(u);
                req.UserAgent = "Mozilla/5.0";
                req.Timeout = 8000;
                // ResponseUri is the address after redirects were followed.
                using (var r = req.GetResponse()) return Uri.UnescapeDataString(r.ResponseUri.ToString());
            }
            catch (Exception ex) { Store.Log("link: " + ex.Message); return null; }
        }
    }
}
