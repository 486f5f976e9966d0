/*
 * Builds the main window's settings screen: a two-column menu showing each setting's current
 * value, and one sub-page per setting. Most changes write Store.S and go through Saved. Saved
 * stores the settings, clears the cached prayer times when they are affected, and rebuilds the
 * current page, so controls are recreated from stored values rather than updated in place. Theme
 * and scale changes instead store the value and restyle the window directly. Shared builders make
 * menu rows, switch lines and single-choice segment buttons, and small formatters render signed
 * minutes, percentages, coordinates and the version.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Miqat
{
    public partial class MainWindow
    {
        // صفحات الإعدادات: القائمة وصفحاتها الفرعية
        UIElement SettingsPage(string page)
        {
            // Page ids not listed here give null.
            switch (page)
            {
                case "settings": return SettingsList();
                case "location": return LocationPage();
                case "method": return MethodPage();
                case "adjust": return AdjustPage();
                case "summer": return SummerPage();
                case "format": return FormatPage();
                case "theme": return ThemePage();
                case "update": return UpdatePage();
                case "general": return GeneralPage();
                default: return null;
            }
        }

        // صفحة فرعية: زر الرجوع إلى الإعدادات والعنوان، ثم المحتوى
        UIElement Sub(string title, params UIElement[] items)
        {
            var head = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 6) };
            var back = Ui.Round("back", "رجوع", delegate { Go("settings"); });
            head.Children.Add(back);
            var name = Ui.T(title, 22, "Text", true);
            name.Margin = new Thickness(10, 0, 0, 0);
            head.Children.Add(name);
            var all = new UIElement[items.Length + 1];
            // The header goes first and the given items follow in their order.
            all[0] = head; items.CopyTo(all, 1);
            return Ui.Stack(0, all);
        }

        // بعد كل تغيير: يُحفظ، وتُعاد الأوقات إن مسّها، وتُرسم الصفحة من جديد
        void Saved(bool times)
        {
            Store.Save();
            if (times) Schedule.Reset();
            // page holds the id currently shown, so the same page is rebuilt with the new values.
            Go(page);
        }

        // قائمة الإعدادات: كل صفحة بقيمتها الحالية، في مجموعات على عمودين
        UIElement SettingsList()
        {
            var s = Store.S;
            var head = Ui.T("الإعدادات", 22, "Text", true);
            head.Margin = new Thickness(0, 8, 0, 12);
            var shifted = new List<string>();
            for (int i = 0; i < 6; i++)
                if (s.Adjust[i] != 0) shifted.Add(Text.Names[i] + " " + Signed(s.Adjust[i]));
            // Custom times take over the summary because offsets do not apply to them. Otherwise
            // offsets {0,0,2,−1,0,0} read as Dhuhr +2، Asr −1.
            string adjust = s.CustomEnabled ? "أوقات مخصصة" : shifted.Count == 0 ? "بلا تعديل" : string.Join("، ", shifted);

            var times = MenuGroup("الأوقات",
                MenuRow("location", "pin", "الموقع", s.LocName),
                MenuRow("method", "dawn", "طريقة الحساب", CalcMethod.Get(s.Method).Name + "، العصر: " + (s.Asr == "hanafi" ? "الحنفي" : "الجمهور")),
                MenuRow("adjust", "plus", "تعديل الأوقات", adjust),
                MenuRow("summer", "sun", "التوقيت الصيفي", s.SummerTime ? "مفعّل: +" + Text.Num(60) + " دقيقة" : "متوقف"));
            var look = MenuGroup("العرض",
                MenuRow("format", "swap", "شكل الأرقام", Text.Digits("0123456789")),
                MenuRow("theme", "moon", "المظهر", s.Theme == "light" ? "نهاري" : "ليلي"),
                MenuRow("general", "gear", "عام", "حجم الواجهة " + Percent(s.Scale)));
            var alerts = MenuGroup("التنبيهات",
                MenuRow("alerts", s.AlertsOff ? "belloff" : "bell", "التنبيهات", s.AlertsOff ? "متوقفة" : "تعمل، " + (s.AlertStyle == "popup" ? "بإشعار صغير" : "في نافذة")),
                MenuRow("pre", "clock", "التنبيه قبل الأذان", OnFor(p => p.PreOn, false)),
                MenuRow("adhan", "speaker", "الأذان", OnFor(p => p.AdhanOn, false)),
                MenuRow("iqama", "play", "الإقامة", OnFor(p => p.IqamaOn, true)));
            var program = MenuGroup("البرنامج",
                MenuRow("update", "refresh", "التحديثات", Updater.Available != null
                    ? "يتوفر الإصدار " + Text.Digits(Updater.Available.Version) : "الإصدار " + Text.Digits(Version())));
            // Times and display groups form one column, and alerts and program the other.
            return Ui.Stack(0, head, Ui.Columns(16, Ui.Stack(0, times, look), Ui.Stack(0, alerts, program)));
        }

        // الموقع: الحالي، ومدينة من القائمة، وإحداثيات أو رابط، والخريطة
        UIElement LocationPage()
        {
            var s = Store.S;
            var here = Ui.IconText("pin", s.LocName, 16, Ui.B("Gold"));
            here.HorizontalAlignment = HorizontalAlignment.Left;
            var onMap = Ui.TextButton("map", "اختيار من الخريطة", "Btn", delegate
            {
                City chosen = Cities.Chosen();
                // The map opens at the chosen city's map coordinates; cancelling the dialog leaves
                // every setting as it was.
                var map = new MapWindow(chosen.MapLat, chosen.MapLng) { Owner = this };
                if (map.ShowDialog() != true) return;
                Cities.ApplyPoint(map.Lat, map.Lng, map.PlaceName, "map");
                Saved(true);
            });
            onMap.Margin = new Thickness(12, 0, 0, 0);
            var current = Ui.Row(Ui.Stack(4, here, Ui.Muted("خط العرض " + Coordinate(s.Lat) + "   ·   خط الطول " + Coordinate(s.Lng))), onMap);

            var picker = new PlacePicker();
            // Picked is attached after the picker's constructor has already raised, so building
            // this page does not apply and save again. Saved then rebuilds the page with a new
            // picker.
            picker.Picked += city => { Cities.Apply(city); Saved(true); };

            // إحداثيات أو رابط كامل تُفهم هنا؛ والرابط القصير يُفتح في الخلفية أولاً
            var link = new TextBox { FlowDirection = FlowDirection.LeftToRight };
            var name = new TextBox();
            var note = Ui.T("", 12.5, "Danger", false);
            note.Visibility = Visibility.Collapsed;
            Action<string, string> say = (message, brush) => { note.Text = message; note.Foreground = Ui.B(brush); note.Visibility = Visibility.Visible; };
            // Declared first so the click handler below can disable and re-enable its own button.
            Button apply = null;
            apply = Ui.Button("تطبيق", "BtnPrimary", delegate
            {
                string text = link.Text, label = name.Text;
                // The name is read when Apply is pressed, so a slow link lookup still uses the
                // label typed at that moment.
                Action<double, double> use = (lat, lng) => { Cities.ApplyPoint(lat, lng, label, "coords"); Saved(true); };
                double a, b;
                // Plain coordinates or a full link are parsed at once; only text containing
                // "goo.gl" goes on to the network lookup.
                if (Cities.ParseLocation(text, out a, out b)) { use(a, b); return; }
                if (text.IndexOf("goo.gl", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    say("لم يُفهم هذا النص. اكتب خط العرض ثم خط الطول بينهما فاصلة، أو الصق رابطاً من خرائط جوجل.", "Danger");
                    return;
                }
                say("جارٍ فتح الرابط…", "Muted");
                apply.IsEnabled = false;
                // The short link is expanded on a pool thread so the window stays responsive, and
                // the result is handled back on the UI thread.
                ThreadPool.QueueUserWorkItem(delegate
                {
                    string full = MapWindow.ExpandShortLink(text);
                    Dispatcher.BeginInvoke((Action)delegate
                    {
                        if (page != "location") return;   // ترك المستخدم الصفحة قبل أن يُفتح الرابط
                        double x, y;
                        // On success Saved rebuilds the page, so the button is re-enabled only
                        // after a failure.
                        if (full != null && Cities.ParseLocation(full, out x, out y)) { use(x, y); return; }
                        say("تعذر فتح الرابط أو لم يُوجد فيه موقع. تأكد من الإنترنت، أو انسخ الرابط الكامل من المتصفح.", "Danger");
                        apply.IsEnabled = true;
                    });
                });
            });
            apply.Margin = new Thickness(12, 0, 0, 0);
            apply.VerticalAlignment = VerticalAlignment.Bottom;
            var typed = Ui.Stack(10,
                Ui.T("إحداثيات أو رابط من خرائط جوجل", 15, "Text", true),
                Ui.Muted("اكتب خط العرض ثم خط الطول بينهما فاصلة، أو الصق رابط المكان من خرائط جوجل."),
                link, note,
                Ui.Row(Ui.Field("اسم المكان (اختياري)", name), apply));

            return Sub("الموقع", Ui.Card(current), Ui.Card(Ui.Stack(10, Ui.T("اختيار مدينة", 15, "Text", true), picker)), Ui.Card(typed));
        }

        // طريقة الحساب، ومذهب العصر، وقاعدة خطوط العرض العليا
        UIElement MethodPage()
        {
            var s = Store.S;
            // Every choice here changes the times, so each handler calls Saved(true) to clear the
            // cached schedule.
            var method = Ui.Combo(CalcMethod.All.ConvertAll(m => Ui.O(m.Id, m.Name)), s.Method, v => { Store.S.Method = (string)v; Saved(true); });
            var asr = Segments(s.Asr, v => { Store.S.Asr = (string)v; Saved(true); },
                Ui.O("standard", "الجمهور"), Ui.O("hanafi", "الحنفي"));
            var high = Segments(s.HighLat, v => { Store.S.HighLat = (string)v; Saved(true); },
                Ui.O("angle", "نسبة الزاوية"), Ui.O("middle", "منتصف الليل"), Ui.O("seventh", "سُبع الليل"), Ui.O("none", "بلا تعديل"));
            return Sub("طريقة الحساب", Ui.Card(Ui.Stack(16,
                Ui.Stack(0, Ui.Field("طريقة الحساب", method), Ui.Muted("تُختار تلقائياً بحسب دولة الموقع، ويمكنك تغييرها.")),
                Ui.Stack(0, Ui.Field("وقت العصر", asr), Ui.Muted("الجمهور: حين يصير ظل الشيء مثله. الحنفي: حين يصير مثليه.")),
                Ui.Stack(0, Ui.Field("خطوط العرض العليا", high), Ui.Muted("لتقدير الفجر والعشاء حيث لا يغيب الشفق في ليالي الصيف.")),
                Ui.Muted("مع طريقة أم القرى والعصر على رأي الجمهور تؤخذ أوقات مدن السعودية من التقويم الرسمي."))));
        }

        // دقائق تقديم كل وقت أو تأخيره، والأوقات المخصصة التي تحل محل الكل
        UIElement AdjustPage()
        {
            var s = Store.S;
            // The times shown beside each row already include the current offset, so they move
            // with each press.
            DateTime[] t = Schedule.Times(Schedule.Today);
            var rows = new UIElement[6];
            for (int i = 0; i < 6; i++)
            {
                // A for loop shares i across iterations, so p and now are copied for the closures.
                // Without the copy, every button would see the loop's final value.
                int p = i, now = s.Adjust[p];
                // Offsets are kept within ±30 minutes: +1 at 30 stays 30, and the buttons below
                // are disabled at the limits.
                Action<int> shift = d => { Store.S.Adjust[p] = Math.Max(-30, Math.Min(30, Store.S.Adjust[p] + d)); Saved(true); };
                var minus = Ui.Round("min", "دقيقة أقل", delegate { shift(-1); });
                var plus = Ui.Round("plus", "دقيقة أكثر", delegate { shift(1); });
                minus.IsEnabled = now > -30; plus.IsEnabled = now < 30;
                var value = Ui.Center(Ui.T(Signed(now), 15, "Text", true));
                value.Width = 52;
                rows[i] = Ui.Row(Ui.Stack(0, Ui.T(Text.Names[p], 15), Ui.Muted(Text.Time(t[p]))),
                    new StackPanel { Orientation = Orientation.Horizontal, Children = { minus, value, plus } });
            }
            var minutes = Ui.Card(Ui.Stack(12,
                Ui.T("تعديل بالدقائق", 15, "Text", true),
                Ui.Muted("قدّم أي وقت أو أخّره حتى " + Text.Num(30) + " دقيقة."),
                Ui.Stack(6, rows)));
            // Disabled while custom times are on, because Make ignores offsets for them.
            minutes.IsEnabled = !s.CustomEnabled;

            UIElement custom = SwitchLine("أوقات مخصصة", "تحل محل الأوقات المحسوبة كل يوم، ولا يُطبق معها التعديل ولا التوقيت الصيفي.",
                s.CustomEnabled, v => { Store.S.CustomEnabled = v; Saved(true); });
            if (s.CustomEnabled)
            {
                var boxes = new TextBox[6];
                var wrong = new TextBlock[6];
                var cells = new UIElement[6];
                for (int i = 0; i < 6; i++)
                {
                    boxes[i] = new TextBox { Text = s.Custom[i] };
                    wrong[i] = Ui.T("اكتب الوقت بنظام " + Text.Num(24) + " ساعة هكذا: 18:30", 12, "Danger", false);
                    wrong[i].Visibility = Visibility.Collapsed;
                    cells[i] = Ui.Stack(4, Ui.Field(Text.Names[i], boxes[i]), wrong[i]);
                }
                // لا يُحفظ شيء ما دام وقت منها خطأ
                var save = Ui.Button("حفظ الأوقات", "BtnPrimary", delegate
                {
                    var typed = new string[6];
                    bool ok = true;
                    // All six boxes are checked before deciding, so every wrong box shows its
                    // message at once, not only the first.
                    for (int i = 0; i < 6; i++)
                    {
                        // ParseTime turns "5:30" into "05:30", the form Schedule parses, and gives
                        // null for anything else.
                        typed[i] = ParseTime(boxes[i].Text);
                        wrong[i].Visibility = typed[i] == null ? Visibility.Visible : Visibility.Collapsed;
                        ok &= typed[i] != null;
                    }
                    if (!ok) return;
                    Store.S.Custom = typed;
                    Saved(true);
                });
                save.HorizontalAlignment = HorizontalAlignment.Left;
                custom = Ui.Stack(14, custom, Ui.Columns(12, cells[0], cells[1], cells[2]), Ui.Columns(12, cells[3], cells[4], cells[5]), save);
            }
            return Sub("تعديل الأوقات", minutes, Ui.Card(custom));
        }

        UIElement SummerPage()
        {
            // The summer hour changes every non-custom time, so this uses Saved(true) to clear the
            // cached schedule.
            return Sub("التوقيت الصيفي", Ui.Card(SwitchLine("إضافة ساعة صيفية",
                "يضيف " + Text.Num(60) + " دقيقة إلى كل وقت من الأوقات الستة. فعّله إذا ظهرت الأوقات أبكر بساعة من التوقيت المعمول به في بلدك صيفاً.",
                Store.S.SummerTime, v => { Store.S.SummerTime = v; Saved(true); })));
        }

        UIElement FormatPage()
        {
            // The digit style only affects display, so Saved(false) keeps the cached times.
            return Sub("شكل الأرقام", Ui.Card(SwitchLine("الأرقام الهندية (١٢٣) بدلاً من (123)",
                "مثال: " + Text.Date(Schedule.Today) + "، " + Text.Time(Clock.UtcNow),
                Store.S.ArabicDigits, v => { Store.S.ArabicDigits = v; Saved(false); })));
        }

        UIElement ThemePage()
        {
            var theme = Segments(Store.S.Theme, v =>
            {
                Store.S.Theme = (string)v;
                // The theme does not touch times, so it stores the value and restyles in place
                // instead of going through Saved.
                Store.Save();
                Ui.ReloadTheme();
                Restyle();
            }, Ui.O("dark", "ليلي"), Ui.O("light", "نهاري"));
            return Sub("المظهر", Ui.Card(Ui.Field("وضع الألوان", theme)));
        }

        UIElement GeneralPage()
        {
            // The current scale is matched with Equals on boxed doubles, so a button is
            // highlighted only if the stored value equals one of these four exactly.
            var size = Segments(Store.S.Scale, v => { Store.S.Scale = (double)v; Store.Save(); Restyle(); },
                Array.ConvertAll(new[] { 0.9, 1.0, 1.15, 1.3 }, x => Ui.O(x, Percent(x))));
            return Sub("عام", Ui.Card(Ui.Field("حجم الواجهة", size)));
        }

        // الإصدار، وحال التحقق والتنزيل، والتثبيت. يُعاد رسمها عند Updater.Changed ما دامت معروضة
        UIElement UpdatePage()
        {
            var info = Updater.Available;
            string last = "لم يتحقق البرنامج بعد";
            if (Updater.LastCheck != null)
            {
                // LastCheck is converted to UTC and then to the location's zone, the same way
                // other times on screen are shown.
                DateTime at = Updater.LastCheck.Value.ToUniversalTime();
                last = "آخر تحقق: " + Text.Date(Schedule.Local(at).Date) + "، " + Text.Time(at);
            }
            // Checking takes precedence over downloading, and downloading over an available
            // version. The up-to-date line appears only after a check with no error; otherwise no
            // state line is shown.
            string state = Updater.Checking ? "جارٍ التحقق…" : Updater.Busy ? "جارٍ تنزيل التحديث…"
                : info != null ? "يتوفر الإصدار " + Text.Digits(info.Version)
                : Updater.LastCheck != null && Updater.Error == null ? "لديك أحدث إصدار" : null;

            var check = Ui.TextButton("refresh", "التحقق الآن", "Btn", delegate
            {
                // يتحقق بطلب المستخدم ولو أوقف التحقق التلقائي
                Updater.Enabled = true;
                Updater.CheckInBackground();
                Updater.Enabled = Store.S.AutoUpdate;
            });
            check.IsEnabled = !Updater.Checking && !Updater.Busy;
            check.Margin = new Thickness(12, 0, 0, 0);
            Button install = null;
            if (info != null)
            {
                // المثبّت المنزّل والمطابق لبصمته يبدأ، ويخرج البرنامج ليحل محله
                install = Ui.Button("تثبيت التحديث", "BtnPrimary", delegate
                {
                    // The callback receives the installer path, and Invoke runs the start and the
                    // shutdown on the UI thread.
                    Updater.InstallInBackground(path => Dispatcher.Invoke((Action)delegate
                    {
                        try { Process.Start(path); }
                        catch (Exception ex) { Store.Log("update start: " + ex.Message); return; }
                        ReallyClose = true;
                        Application.Current.Shutdown();
                    }));
                });
                install.IsEnabled = !Updater.Busy;
                install.HorizontalAlignment = HorizontalAlignment.Left;
            }
            var about = Ui.Stack(10,
                Ui.Row(Ui.Stack(0, Ui.T("ميقات " + Text.Digits(Version()), 16, "Text", true), Ui.Muted(last)), check),
                state == null ? null : Ui.T(state, 14.5, info != null ? "Gold" : "Text", info != null),
                info == null || string.IsNullOrWhiteSpace(info.Notes) ? null : Ui.Muted(info.Notes),
                Updater.Error == null ? null : Ui.T("حدث خطأ: " + Updater.Error, 13, "Danger", false),
                install);
            // The switch sets Updater.Enabled at once. It uses Saved(false) because prayer times
            // are not affected.
            var auto = SwitchLine("التحقق التلقائي من التحديثات",
                "يتحقق عند بدء البرنامج، ولا يُثبَّت شيء إلا حين تضغط «تثبيت التحديث»، ولا يُقبل إلا تحديث موقّع من ميقات.",
                Store.S.AutoUpdate, v => { Store.S.AutoUpdate = v; Updater.Enabled = v; Saved(false); });
            return Sub("التحديثات", Ui.Card(about), Ui.Card(auto));
        }

        // سطر في قائمة الإعدادات: أيقونة واسم الصفحة وقيمتها الحالية، والضغط يفتحها
        Border MenuRow(string id, string icon, string name, string value)
        {
            var mark = Ui.Icon(icon, 22, Ui.B("Gold"));
            mark.Margin = new Thickness(0, 0, 14, 0);
            var more = Ui.Icon("left", 16, Ui.B("Muted"));
            DockPanel.SetDock(mark, Dock.Left);
            DockPanel.SetDock(more, Dock.Right);
            // The icon docks left and the arrow right, and the last child, the text, fills the
            // space between them.
            var line = new DockPanel { Children = { mark, more, Ui.Stack(0, Ui.T(name, 14.5, "Text", true), Ui.Muted(value)) } };
            var row = new Border { Background = Brushes.Transparent, CornerRadius = new CornerRadius(12), Padding = new Thickness(10, 9, 10, 9), Cursor = Cursors.Hand, Child = line };
            row.MouseEnter += delegate { row.Background = Ui.B("Hover"); };
            row.MouseLeave += delegate { row.Background = Brushes.Transparent; };
            // A click opens the page with the given id through the same Go used for all
            // navigation.
            row.MouseLeftButtonUp += delegate { Go(id); };
            return row;
        }

        static Border MenuGroup(string name, params Border[] rows)
        {
            var label = Ui.T(name, 13, "Muted", true);
            label.Margin = new Thickness(10, 0, 10, 4);
            var list = new StackPanel();
            list.Children.Add(label);
            foreach (var r in rows) list.Children.Add(r);
            var card = Ui.Card(list);
            card.Padding = new Thickness(6, 12, 6, 6);
            return card;
        }

        // مفتاح تشغيل وإيقاف بعنوانه وشرحه
        static Grid SwitchLine(string label, string note, bool value, Action<bool> change)
        {
            var on = Ui.Switch(value, change);
            on.Margin = new Thickness(16, 0, 0, 0);
            return Ui.Row(Ui.Stack(0, Ui.T(label, 15, "Text", true), Ui.Muted(note)), on);
        }

        // أزرار متجاورة يُختار منها واحد، والحالي مختار
        static WrapPanel Segments(object selected, Action<object> change, params Ui.Option[] options)
        {
            var panel = new WrapPanel();
            foreach (var o in options)
            {
                object value = o.Value;
                // IsChecked is set before Checked is attached, so building the panel does not call
                // change. RadioButtons with the same parent form one group, so checking one clears
                // the others.
                var b = new RadioButton { Content = o.Label, Style = (Style)Ui.Theme["Seg"], IsChecked = Equals(value, selected) };
                b.Checked += delegate { change(value); };
                panel.Children.Add(b);
            }
            return panel;
        }

        // لكم وقت يعمل هذا التنبيه؛ الشروق بلا إقامة
        static string OnFor(Func<PrayerSettings, bool> on, bool iqama)
        {
            // Sunrise has no iqama, so for iqama index 1 is skipped and the total is 5. Adhan on
            // for four prayers reads as 4 of 6, and iqama on for all five reads as every time.
            int n = 0, of = iqama ? 5 : 6;
            for (int i = 0; i < 6; i++)
                if ((!iqama || i != 1) && on(Store.S.Prayers[i])) n++;
            return n == 0 ? "متوقف" : n == of ? "يعمل لكل الأوقات" : "يعمل لـ " + Text.Num(n) + " من " + Text.Num(of);
        }

        // وقت بنظام ٢٤ ساعة مثل 5:30 أو 05:30 بصيغة "HH:mm"، وnull لغيره
        static string ParseTime(string text)
        {
            // Accepts hours 0–23 with an optional leading zero and minutes 00–59. "7:05" becomes
            // "07:05", while "24:00" and "7:5" give null.
            Match m = Regex.Match(text.Trim(), "^([01]?[0-9]|2[0-3]):([0-5][0-9])$");
            return m.Success ? m.Groups[1].Value.PadLeft(2, '0') + ":" + m.Groups[2].Value : null;
        }

        static string Signed(int minutes)
        {
            // Negative values use the Unicode minus sign U+2212 rather than a hyphen.
            return minutes > 0 ? "+" + Text.Num(minutes) : minutes < 0 ? "−" + Text.Num(-minutes) : Text.Num(0);
        }

        static string Percent(double scale)
        {
            // Rounding keeps floating-point error from cutting a digit: 1.15 × 100 is just below
            // 115 as a double but still shows 115.
            return Text.Num((int)Math.Round(scale * 100)) + "٪";
        }

        static string Coordinate(double degrees)
        {
            // Four decimals in the invariant culture, so the decimal separator is always a point
            // before any digit conversion.
            return Text.Digits(degrees.ToString("0.0000", CultureInfo.InvariantCulture));
        }

        static string Version()
        {
            // Three components: major, minor and build.
            return typeof(MainWindow).Assembly.GetName().Version.ToString(3);
        }
    }
}
