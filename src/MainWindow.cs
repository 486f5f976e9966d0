/*
 * Hosts the custom-chrome main window: the title bar, the left navigation, a scaled, scrollable
 * page area, and a web view layered over it for the Quran page. Go is the single path for showing
 * a page. It builds the content, records page and shownDay, then refreshes the navigation and
 * frame. A one-second timer calls Tick, which keeps the home countdown and day change current,
 * warms the online voice before spoken alerts, and fires due alerts from the scheduler. SetFull
 * and Frame together decide the chrome, margins and bar visibility from the window state,
 * full-screen mode and the web page's request.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shell;
using System.Windows.Threading;

namespace Miqat
{
    // النافذة الرئيسية بإطارها الخاص: شريط العنوان، والتنقل، ومساحة الصفحة وفوقها صفحة الويب (المصحف)
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The chrome's caption height matches the title bar height, so dragging works across the
        /// whole bar.
        /// </summary>
        const double CaptionHeight = 44;

        // للصور: حجم الواجهة ثابت مهما اختار المستخدم
        public static bool FixedScale;
        // إغلاق حقيقي؛ وإلا فزر الإغلاق يخفي النافذة إلى منطقة الإشعارات
        public bool ReallyClose;
        /// <summary>
        /// The web view stays collapsed until the Quran page is shown.
        /// </summary>
        public readonly WebPages Web = new WebPages { Visibility = Visibility.Collapsed };

        readonly Border frame = new Border(), title = new Border { Height = CaptionHeight }, nav = new Border(), holder = new Border();
        /// <summary>
        /// With no glass frame and no Aero caption buttons, the window draws its own caption
        /// buttons in Frame.
        /// </summary>
        readonly WindowChrome chrome = new WindowChrome { CaptionHeight = CaptionHeight, ResizeBorderThickness = new Thickness(6),
            GlassFrameThickness = new Thickness(0), CornerRadius = new CornerRadius(0), UseAeroCaptionButtons = false };
        readonly Scheduler scheduler = new Scheduler(Clock.UtcNow);
        readonly DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        string page = "home";
        /// <summary>
        /// shownDay is the day the current page was built for. month is the first day of the month
        /// the calendar shows.
        /// </summary>
        DateTime shownDay, month;
        bool full, navShown = true;
        /// <summary>
        /// This holds the window state to restore when leaving full screen.
        /// </summary>
        WindowState before;
        TextBlock countdown;    // عدّاد الرئيسية ما دامت معروضة
        DateTime nextAt;        // ما يعدّ إليه، UTC
        DateTime warmed;        // موعد التنبيه المنطوق الذي شُغّل له صوت الإيدج مسبقاً، UTC

        public FrameworkElement Surface { get { return frame; } }

        // صورة النافذة كما يراها المستخدم، للاختبار الذاتي
        public void Full(string file) { Tests.Composite(this, file); }

        double Scale { get { return FixedScale ? 1 : Store.S.Scale; } }

        public MainWindow()
        {
            Ui.LoadTheme();
            Title = "ميقات"; Icon = Ui.Logo();
            Width = 1000; Height = 720; MinWidth = 760; MinHeight = 560;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            WindowStyle = WindowStyle.None;
            FontFamily = new FontFamily("Segoe UI");
            FlowDirection = FlowDirection.RightToLeft;
            WindowChrome.SetWindowChrome(this, chrome);

            // The page holder and the web view share one grid cell, so the visible web view covers
            // the page area.
            var area = new Grid();
            area.Children.Add(holder);
            area.Children.Add(Web);
            Grid.SetColumn(area, 1);
            var body = new Grid();
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            body.ColumnDefinitions.Add(new ColumnDefinition());
            body.Children.Add(nav);
            body.Children.Add(area);
            var root = new DockPanel();
            DockPanel.SetDock(title, Dock.Top);
            root.Children.Add(title);
            root.Children.Add(body);
            frame.Child = root;
            Content = frame;

            // The web page can hide the bars, and it forwards F11 and Escape to toggle or leave
            // full screen.
            Web.NavVisible = v => { navShown = v; Frame(); };
            Web.Key = k => { if (k == "f11") SetFull(!full); else if (k == "esc") SetFull(false); };
            StateChanged += delegate { Frame(); };
            Loaded += new RoutedEventHandler(OnLoaded);
            timer.Tick += delegate { Tick(); };
            timer.Start();
            // The updater's event is marshalled onto the window's dispatcher, and the update page
            // is rebuilt only while it is shown.
            Updater.Changed += delegate { Dispatcher.BeginInvoke((Action)delegate { if (page == "update") Go("update"); }); };
            // Restyle ends with Go(page), so the first page is built here, inside the constructor.
            Restyle();
        }

        void OnLoaded(object sender, RoutedEventArgs e)
        {
            // The window is shrunk to 10 units under the screen area, and the minimum is lowered
            // with it so the new size is not clamped. For example, with a 500-unit area height,
            // MinHeight and Height both become 490.
            Size a = ScreenFit.Area(this);
            if (a.Height > 0 && Height > a.Height - 10) { MinHeight = Math.Min(MinHeight, a.Height - 10); Height = a.Height - 10; }
            if (a.Width > 0 && Width > a.Width - 10) { MinWidth = Math.Min(MinWidth, a.Width - 10); Width = a.Width - 10; }
            ScreenFit.KeepInside(this);
        }

        // يعيد بناء كل شيء بالمظهر والإعدادات الحالية، ويعرض الصفحة الحالية من جديد
        public void Restyle()
        {
            Background = Ui.B("Bg"); Foreground = Ui.B("Text");
            frame.Background = Ui.B("Bg"); frame.BorderBrush = Ui.B("Line");
            nav.BorderBrush = Ui.B("Line"); nav.BorderThickness = new Thickness(0, 0, 1, 0);
            // Only the page holder is scaled, so the title bar and navigation keep their size.
            holder.LayoutTransform = new ScaleTransform(Scale, Scale);
            Web.ThemeChanged();
            Go(page);
        }

        // يبني الصفحة باسمها ويعرضها
        public void Go(string page)
        {
            // The month resets to the current month only when the calendar is entered from another
            // page. The arrows' Go calls keep the chosen month.
            if (page == "calendar" && this.page != "calendar") month = new DateTime(Schedule.Today.Year, Schedule.Today.Month, 1);
            // Clearing the countdown stops Tick from updating it unless HomePage sets it again.
            countdown = null;
            UIElement content = null;
            if (page == "home") content = HomePage();
            else if (page == "calendar") content = CalendarPage();
            else if (page != "quran")
            {
                content = MorePage(page);
                // An unknown name falls back to home, and "home" is then recorded as the current
                // page.
                if (content == null) { page = "home"; content = HomePage(); }
            }
            this.page = page;
            shownDay = Schedule.Today;
            // The Quran page has no content, so the holder is emptied and only the web view shows.
            holder.Child = content == null ? null : new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = new Border { MaxWidth = 900, Padding = new Thickness(28, 6, 28, 24), Child = content }
            };
            Web.Visibility = page == "quran" ? Visibility.Visible : Visibility.Collapsed;
            if (page == "quran") Web.Open("quran", Scale, full);
            else SetFull(false);
            // The navigation is rebuilt so the highlight follows the new page, and Frame updates
            // the bars for it.
            Nav();
            Frame();
        }

        // صفحات الإعدادات والتنبيهات باسم الصفحة. ما ترجعه يوضع في مساحة الصفحة القابلة للتمرير،
        // وnull لاسم لا تعرفه فيعود Go إلى الرئيسية
        UIElement MorePage(string page)
        {
            // Settings pages are tried first. A name neither builder knows yields null.
            return SettingsPage(page) ?? AlertPage(page);
        }

        // مرة كل ثانية: عدّاد الرئيسية، وإعادة الرسم عند بداية يوم جديد، والتنبيهات التي حانت
        public void Tick()
        {
            DateTime now = Clock.UtcNow;
            // When the date has moved past the day the page was built for, the page is rebuilt,
            // except on the Quran page. Otherwise, once the countdown target passes, home is
            // rebuilt to pick the next time.
            if (page != "quran" && Schedule.Today != shownDay) Go(page);
            else if (countdown != null)
            {
                if (now >= nextAt) Go("home");
                else countdown.Text = Text.Countdown(nextAt - now);
            }
            WarmVoice(now);
            // Voice warming and due alerts run on every tick, whichever page is shown.
            foreach (var ev in scheduler.Due(now)) Alert(ev);
        }

        // أذان الصلاة بصوته المختار؛ وما سواه (قبل الأذان، والإقامة، والشروق) نغمة ثم عبارة منطوقة. ومع كلٍّ نافذة التنبيه
        void Alert(PrayerEvent ev)
        {
            Store.Log("alert: " + App.Phrase(ev));
            bool adhan = !Spoken(ev);
            // sounding is set so the adhan page's preview button for that prayer shows stop while
            // it plays.
            sounding = adhan ? ev.Prayer : -1;
            if (adhan) Player.Main.PlayAdhan(Store.S.AdhanVolume, Store.S.Prayers[ev.Prayer].Sound, ev.Prayer);
            else
            {
                Player.Main.Play(Sounds.Chime(), Store.S.NotifyVolume);
                // The phrase is spoken only when the player is not silent.
                if (!Player.Silent) Speaker.Say(Store.S.NotifyVoice, App.Phrase(ev));
            }
            new AlertWindow(App.Describe(ev, adhan)).Show();
        }

        /// <summary>
        /// An event is treated as spoken for every kind other than the adhan, and for sunrise's
        /// adhan event. For example, Kind Adhan with Prayer 1 returns true, and with Prayer 4
        /// returns false.
        /// </summary>
        static bool Spoken(PrayerEvent ev) { return ev.Kind != EventKind.Adhan || ev.Prayer == 1; }

        // صوت الإيدج يحتاج إلى ثوانٍ ليبدأ: يُشغَّل قبل التنبيه المنطوق القادم بنحو دقيقة، مرة لكل تنبيه
        void WarmVoice(DateTime now)
        {
            // Warming is skipped when the player is silent or the chosen voice is not an online
            // voice.
            if (Player.Silent || OnlineVoice.Get(Speaker.Effective(Store.S.NotifyVoice)) == null) return;
            var events = Schedule.Events(Schedule.Today);
            // Tomorrow's events are included so a spoken alert shortly after midnight is still
            // found late in the day.
            events.AddRange(Schedule.Events(Schedule.Today.AddDays(1)));
            DateTime next = DateTime.MaxValue;
            foreach (var ev in events)
                if (Spoken(ev) && ev.At > now && ev.At < next) next = ev.At;
            // warmed holds the event time already warmed, so each event warms once. For example,
            // for an alert at 12:00:00 the tick at 11:59:00 warms, and later ticks skip it because
            // next equals warmed.
            if (next > warmed && next - now <= TimeSpan.FromSeconds(60))
            {
                warmed = next;
                EdgeVoice.Warm();
            }
        }

        void Nav()
        {
            var list = new StackPanel { Margin = new Thickness(10, 4, 10, 10) };
            list.Children.Add(NavButton("home", "home", "الرئيسية"));
            list.Children.Add(NavButton("calendar", "calendar", "التقويم"));
            list.Children.Add(NavButton("quran", "book", "المصحف"));
            list.Children.Add(NavButton("settings", "gear", "الإعدادات"));
            nav.Child = list;
        }

        Button NavButton(string id, string icon, string label)
        {
            // صفحات الإعدادات الفرعية تبرز زر الإعدادات
            bool on = id == page || (id == "settings" && page != "home" && page != "calendar" && page != "quran");
            string color = on ? "Gold" : "Muted";
            var text = Ui.Center(Ui.T(label, 12, color, on));
            text.Margin = new Thickness(0, 4, 0, 0);
            var b = Ui.Button(new StackPanel { Children = { Ui.Icon(icon, 22, Ui.B(color)), text } }, "BtnGhost", delegate { Go(id); });
            b.Width = 76; b.Height = 64; b.Margin = new Thickness(0, 0, 0, 6);
            if (on) b.Background = Ui.B("GoldSoft");
            return b;
        }

        // الإطار بحسب حالة النافذة؛ والشريطان ظاهران إلا في ملء الشاشة أو حين تخفيهما صفحة المصحف
        void Frame()
        {
            bool max = WindowState == WindowState.Maximized;
            frame.BorderThickness = new Thickness(max ? 0 : 1);
            // A maximized window with custom chrome gets the outward margin, except in full
            // screen.
            frame.Margin = max && !full ? MaxMargin() : new Thickness(0);
            bool bars = page != "quran" || (!full && navShown);
            title.Visibility = nav.Visibility = bars ? Visibility.Visible : Visibility.Collapsed;
            // A zero caption height removes the drag area while the bars are hidden.
            chrome.CaptionHeight = bars ? CaptionHeight : 0;

            var name = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(14, 0, 0, 0) };
            var label = Ui.T("ميقات", 14, "Text", true);
            label.Margin = new Thickness(8, 0, 0, 0);
            name.Children.Add(Ui.LogoImage(22));
            name.Children.Add(label);
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 6, 0) };
            buttons.Children.Add(Ui.Round("min", "تصغير", delegate { WindowState = WindowState.Minimized; }));
            buttons.Children.Add(Ui.Round(max ? "restore" : "max", max ? "استعادة" : "تكبير",
                delegate { WindowState = max ? WindowState.Normal : WindowState.Maximized; }));
            // The close button goes through OnClosing, which hides the window unless ReallyClose
            // is set.
            buttons.Children.Add(Ui.Round("close", "إغلاق", Close));
            // Without this, clicks on the buttons inside the caption area would be taken as
            // caption drags.
            foreach (UIElement b in buttons.Children) WindowChrome.SetIsHitTestVisibleInChrome(b, true);
            title.Child = Ui.Row(name, buttons);
        }

        // ملء الشاشة بلا إطار ولا شريطين، فوق شريط المهام أيضاً
        void SetFull(bool on)
        {
            // Repeated calls with the current mode do nothing, so before is not overwritten.
            if (on == full) return;
            full = on;
            if (on)
            {
                before = WindowState;
                // With the chrome removed, the window is set to Normal before Maximized, so a
                // window already maximized is maximized afresh under the new style.
                WindowChrome.SetWindowChrome(this, null);
                ResizeMode = ResizeMode.NoResize;
                WindowState = WindowState.Normal;
                WindowState = WindowState.Maximized;
            }
            else
            {
                // The window returns to Normal before the chrome and resize mode are restored,
                // then goes back to the saved state.
                WindowState = WindowState.Normal;
                WindowChrome.SetWindowChrome(this, chrome);
                ResizeMode = ResizeMode.CanResize;
                WindowState = before;
            }
            Frame();
            // The Quran page is rescaled for the new mode.
            if (page == "quran") Web.Scale(Scale, full);
        }

        [DllImport("user32.dll")]
        static extern int GetSystemMetrics(int index);

        // مكبّرة بإطار خاص، تتجاوز النافذة الشاشة بحافة التحجيم وحشوتها من كل جهة
        Thickness MaxMargin()
        {
            const int PaddedBorder = 92;   // SM_CXPADDEDBORDER
            // The padded border width comes in device pixels and is divided by the DPI scale to
            // get WPF units. For example, 4 pixels at 150 percent gives about 2.67.
            double pad = GetSystemMetrics(PaddedBorder) / VisualTreeHelper.GetDpi(this).DpiScaleX;
            Thickness f = SystemParameters.WindowResizeBorderThickness;
            // Each side adds the system resize border to that padding.
            return new Thickness(f.Left + pad, f.Top + pad, f.Right + pad, f.Bottom + pad);
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Unless ReallyClose is set, closing is cancelled and the window only hides, so the
            // timer and alerts keep running.
            if (!ReallyClose) { e.Cancel = true; Hide(); }
            base.OnClosing(e);
        }

        protected override void OnClosed(EventArgs e)
        {
            // The timer stops and the web view is released once the window is really closed.
            timer.Stop();
            Web.Release();
            base.OnClosed(e);
        }
    }
}
