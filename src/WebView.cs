/*
 * WebPages hosts one WebView2 control whose page comes only from embedded resources, and WebLibs
 * supplies those resources plus the managed assemblies and the native loader. Open and Scale
 * record page, zoom and full-screen flag. The first Open defers Create to the dispatcher, which
 * builds the environment under the data folder, locks down settings and navigates to the internal
 * host. Serve answers that host's requests, and once the page posts "ready", Send pushes the state
 * into it. A startup failure or browser crash goes through Release and Failed, whose retry button
 * starts over.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

// The browser-based pages render through WebView2. It needs Microsoft's runtime; on a machine without it
// those pages say so and offer the official download. The control's assemblies and its loader are carried
// inside the program as resources.
namespace Miqat
{
    public static class WebLibs
    {
        /// <summary>Loads the control's managed assemblies from the program's own resources.</summary>
        public static void Hook()
        {
            // This handler runs only when normal loading fails. Names outside the WebView2 family
            // return null so other resolution continues; Microsoft.Web.WebView2.Wpf, for example,
            // is looked up as resource lib.Microsoft.Web.WebView2.Wpf.dll.
            AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
            {
                var name = new AssemblyName(e.Name).Name;
                if (!name.StartsWith("Microsoft.Web.WebView2.")) return null;
                var bytes = Resource("lib." + name + ".dll");
                return bytes != null ? Assembly.Load(bytes) : null;
            };
        }

        // Reads an embedded resource; null when there is none.
        public static byte[] Resource(string name)
        {
            using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            {
                if (s == null) return null;
                var m = new MemoryStream(); s.CopyTo(m); return m.ToArray();
            }
        }

        /// <summary>The folder holding this machine's loader, written into the data folder per architecture
        /// and rewritten only when it is missing or differs from the bundled one.</summary>
        public static string Loader()
        {
            var arch = (Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") ?? "AMD64").ToUpperInvariant();
            // Only ARM64 is taken from the variable; otherwise pointer size decides, so a 32-bit
            // process on AMD64 still gets x86.
            arch = arch == "ARM64" ? "arm64"
                : (IntPtr.Size == 8 ? "x64" : "x86");
            var bytes = Resource("lib." + arch + ".WebView2Loader.dll");
            // The size is part of the folder name, so a bundled loader of another size lands in a
            // new folder rather than replacing the old file; within one folder only a size
            // mismatch causes a rewrite.
            var dir = Path.Combine(Store.DataDir, "lib", arch + "-" + bytes.Length);
            var file = Path.Combine(dir, "WebView2Loader.dll");
            if (!File.Exists(file) || new FileInfo(file).Length != bytes.Length)
            {
                Directory.CreateDirectory(dir);
                File.WriteAllBytes(file, bytes);
            }
            return dir;
        }
    }

    public class WebPages : Grid
    {
        // The page is answered by name from the program's own resources, so it runs from https:// without
        // touching the network.
        public const string Host = "adhan.example";
        // Where the runtime is obtained if it is missing: Microsoft's own page.
        const string Download = "https://developer.microsoft.com/microsoft-edge/webview2/";

        /// <summary>
        /// Static because the loader folder is set once per process, before the first environment
        /// is created.
        /// </summary>
        static bool loaderSet;
        /// <summary>
        /// Read each time Create builds an environment; null becomes an empty argument string.
        /// </summary>
        public static string TestArguments;
        WebView2 view;
        /// <summary>
        /// ready becomes true only when the page posts "ready", and false again on Release or a
        /// renderer crash; starting stops a second Create from being queued.
        /// </summary>
        bool ready, starting;
        /// <summary>
        /// These survive view recreation and are resent whenever the page reports ready.
        /// </summary>
        string page = "quran";
        double zoom = 1;
        bool big;
        public bool Ready { get { return ready; } }
        public Action<bool> NavVisible;   // the page reports nav:1 / nav:0
        public Action<string> Key;        // esc and f11, reported by the page through its host message

        /// <summary>
        /// The control's area is laid out left to right whatever the parent's direction; the
        /// failure panel sets its own.
        /// </summary>
        public WebPages() { FlowDirection = FlowDirection.LeftToRight; }

        public void Open(string id, double scale, bool full)
        {
            page = id; zoom = scale; big = full;
            // Without a view the values wait in the fields: Create applies the zoom, and the page
            // receives them once it reports ready.
            if (view == null) { Start(); return; }
            ApplyZoom(); Send();
        }

        public void Scale(double scale, bool full)
        {
            zoom = scale; big = full;
            if (view == null) return;
            ApplyZoom(); Send();
        }

        public void ThemeChanged()
        {
            if (view == null) return;
            view.DefaultBackgroundColor = BackgroundColor();
            Send();
        }

        void Start()
        {
            // Repeated calls made before the queued callback runs collapse into one, and the
            // callback checks view again in case something created it meanwhile.
            if (starting) return;
            starting = true;
            // Deferred a turn.
            Dispatcher.BeginInvoke((Action)delegate { starting = false; if (view == null) Create(); });
        }

        public void Release()
        {
            if (view == null) return;
            // The control leaves the grid before disposal, and a failing Dispose is only logged,
            // so the field is still cleared for the next Start.
            Children.Clear();
            try { view.Dispose(); } catch (Exception ex) { Store.Log("web dispose: " + ex.Message); }
            view = null; ready = false;
        }

        static System.Drawing.Color BackgroundColor()
        {
            // Alpha is dropped, giving the control an opaque color built from the R, G and B of
            // the "Bg" brush.
            var c = ((SolidColorBrush)Ui.B("Bg")).Color;
            return System.Drawing.Color.FromArgb(c.R, c.G, c.B);
        }

        void ApplyZoom()
        {
            if (view != null && view.CoreWebView2 != null) view.ZoomFactor = zoom;
        }

        string State()
        {
            // Any theme other than light goes out as dark; page "quran", light theme and big false
            // give 'quran', 'light', false, which Send wraps as show('quran', 'light', false).
            return "'" + page + "', '" + (Store.S.Theme == "light" ? "light" : "dark") + "', "
                + (big ? "true" : "false");
        }

        void Send()
        {
            // Before ready the call is skipped rather than queued; the page's ready message makes
            // Message call Send with the latest state.
            if (ready) view.CoreWebView2.ExecuteScriptAsync("show(" + State() + ")");
        }

        async void Create()
        {
            Children.Clear();
            if (!loaderSet) { CoreWebView2Environment.SetLoaderDllFolderPath(WebLibs.Loader()); loaderSet = true; }
            var view = this.view = new WebView2 { DefaultBackgroundColor = BackgroundColor() };
            Children.Add(view);
            try
            {
                var env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Store.DataDir, "web"),
                    new CoreWebView2EnvironmentOptions { Language = "ar", AdditionalBrowserArguments = TestArguments ?? "" });
                // During the await, Release or a newer Create may have cleared or replaced the
                // field; this instance is then abandoned unconfigured.
                if (this.view != view) return;
                await view.EnsureCoreWebView2Async(env);
                if (this.view != view) return;
                var core = view.CoreWebView2;
                var s = core.Settings;
                s.AreDefaultContextMenusEnabled = false;
                s.AreDevToolsEnabled = false;
                s.AreBrowserAcceleratorKeysEnabled = false;
                s.IsStatusBarEnabled = false;
                s.IsZoomControlEnabled = false;
                // Every request to the internal host, whatever its resource type, goes to Serve
                // instead of the network.
                core.AddWebResourceRequestedFilter("https://" + Host + "/*", CoreWebView2WebResourceContext.All);
                core.WebResourceRequested += (o, e) => Serve(env, e);
                core.WebMessageReceived += (o, e) => Message(e.TryGetWebMessageAsString());
                // Nothing outside the program opens inside it.
                core.NavigationStarting += (o, e) =>
                {
                    // The trailing slash matters: a host that merely starts with the same letters
                    // does not match and is sent outside.
                    if (e.Uri.StartsWith("https://" + Host + "/")) return;
                    e.Cancel = true; External(e.Uri);
                };
                core.NewWindowRequested += (o, e) => { e.Handled = true; External(e.Uri); };
                core.ProcessFailed += delegate(object o, CoreWebView2ProcessFailedEventArgs e)
                {
                    Store.Log("web process: " + e.ProcessFailedKind);
                    // A dead browser process ends the view, so on the UI thread it is torn down
                    // and the failure panel shown. A dead renderer only needs a reload, after
                    // which the page posts ready again. Other kinds are just logged.
                    if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited)
                        Dispatcher.BeginInvoke((Action)delegate { Release(); Failed("توقفت أداة العرض."); });
                    else if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessExited)
                    { ready = false; core.Reload(); }
                };
                // Zoom can be set only now that CoreWebView2 exists, which is why the call Open
                // made before this had no effect.
                ApplyZoom();
                core.Navigate("https://" + Host + "/ui/web.html");
            }
            catch (Exception ex)
            {
                Store.Log("web: " + ex);
                // Release clears the half-made view so the panel is the only child and a retry
                // starts from nothing.
                Release();
                Failed(ex is WebView2RuntimeNotFoundException ? "هذه الصفحة تحتاج مكوّن WebView2 من مايكروسوفت، وهو غير موجود في جهازك."
                    : "تعذر فتح الصفحة.");
            }
        }

        void Message(string m)
        {
            if (m == "ready") { ready = true; Send(); return; }
            if (m == "nav:1" || m == "nav:0") { if (NavVisible != null) NavVisible(m == "nav:1"); return; }
            if (m == "esc" || m == "f11") { if (Key != null) Key(m); }
        }

        static void Serve(CoreWebView2Environment env, CoreWebView2WebResourceRequestedEventArgs e)
        {
            var path = new Uri(e.Request.Uri).AbsolutePath.TrimStart('/');
            var bytes = WebLibs.Resource(path.Replace('/', '.'));
            if (bytes == null) { e.Response = env.CreateWebResourceResponse(null, 404, "Not found", ""); return; }
            var ext = Path.GetExtension(path);
            // Unlisted extensions are served as UTF-8 plain text; no-store means every load reads
            // the embedded bytes again.
            var type = ext == ".html" ? "text/html; charset=utf-8"
                : ext == ".js" ? "application/javascript; charset=utf-8"
                : ext == ".css" ? "text/css; charset=utf-8"
                : ext == ".ttf" ? "font/ttf"
                : "text/plain; charset=utf-8";
            e.Response = env.CreateWebResourceResponse(new MemoryStream(bytes), 200, "OK",
                "Content-Type: " + type + "\nCache-Control: no-store");
        }

        static void External(string uri)
        {
            // Only http and https links reach the shell; any other scheme is dropped without
            // notice.
            if (!uri.StartsWith("https://") && !uri.StartsWith("http://")) return;
            try { Process.Start(uri); } catch (Exception ex) { Store.Log("open: " + ex.Message); }
        }

        void Failed(string why)
        {
            var panel = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(30),
                FlowDirection = FlowDirection.RightToLeft };
            panel.Children.Add(Ui.Center(Ui.T(why, 15)));
            // One button opens Microsoft's runtime page in the default browser; the retry goes
            // through Start, and Create then clears this panel.
            var get = Ui.Button("تحميله من موقع مايكروسوفت", "BtnPrimary", delegate { External(Download); });
            get.Margin = new Thickness(0, 14, 0, 0); get.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            panel.Children.Add(get);
            var again = Ui.Button("حاول مرة ثانية", "Btn", delegate { Start(); });
            again.Margin = new Thickness(0, 10, 0, 0); again.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            panel.Children.Add(again);
            Children.Add(panel);
        }

        /// <summary>Runs a script in the page and returns its result as JSON; "null" when the page is not open.</summary>
        public System.Threading.Tasks.Task<string> Script(string js)
        {
            if (view == null || view.CoreWebView2 == null) return System.Threading.Tasks.Task.FromResult("null");
            // The result comes back JSON-encoded, so a string result arrives wrapped in quotes.
            return view.CoreWebView2.ExecuteScriptAsync(js);
        }

        /// <summary>The control's own rendering of what it is showing, for the whole-app screenshot.</summary>
        public System.Threading.Tasks.Task Capture(System.IO.Stream to)
        {
            return view.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, to);
        }
    }
}
