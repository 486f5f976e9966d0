/*
 * Builds the home page from today's six times. These are the place and both dates with an alerts
 * toggle, a card for the next time with its countdown, a six-cell strip of the day's times with
 * the next one highlighted, and the time source with the night's middle and last third. It sets
 * the nextAt and countdown fields, which the window's one-second Tick reads to update the
 * countdown and to rebuild the page once the target passes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Miqat
{
    public partial class MainWindow
    {
        // الرئيسية: الموقع والتاريخان، والوقت القادم وعدّاده، وأوقات اليوم الستة، ومصدرها ووقتا الليل
        UIElement HomePage()
        {
            DateTime today = Schedule.Today, now = Clock.UtcNow;
            DateTime[] t = Schedule.Times(today);
            // Index 1 is sunrise, so next can point at a non-prayer time.
            int next = Array.FindIndex(t, x => x > now);   // -1 بعد العشاء: القادم فجر الغد
            // After the last time of the day, the target is the first time of tomorrow's schedule.
            nextAt = next >= 0 ? t[next] : Schedule.Times(today.AddDays(1))[0];

            var place = Ui.IconText("pin", Store.S.LocName, 14, Ui.B("Gold"));
            place.HorizontalAlignment = HorizontalAlignment.Left;
            var dates = Ui.Stack(4, place, Ui.T(Text.Date(today), 24, "Text", true), Ui.Muted(Text.HijriDate(today)));
            bool off = Store.S.AlertsOff;
            var bell = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Top };
            if (off) bell.Children.Add(Ui.T("التنبيهات متوقفة", 13, "Danger", false));
            // Clicking the bell flips AlertsOff, saves at once with Store.Save, and rebuilds the
            // page, so the icon, tooltip and warning text all switch.
            bell.Children.Add(Ui.Round(off ? "belloff" : "bell", off ? "تشغيل التنبيهات" : "إيقاف التنبيهات", delegate
            {
                Store.S.AlertsOff = !Store.S.AlertsOff;
                Store.Save();
                Go("home");
            }));

            // When the next time is sunrise, the label says the next time rather than the next
            // prayer.
            var upcoming = Ui.T(next == 1 ? "الوقت القادم" : "الصلاة القادمة", 13, "Muted", false);
            var name = Ui.T(next >= 0 ? Text.PrayerName(next, today) : Text.PrayerName(0, today.AddDays(1)) + " غداً", 30, "Gold", true);
            var at = Ui.T(Text.Time(nextAt), 15, "Text", false);
            // The countdown is stored in the field so Tick can update its text every second. Go
            // clears the field before building any page.
            countdown = Ui.T(Text.Countdown(nextAt - now), 34, "Text", true);
            var remaining = Ui.Stack(2, Ui.T("الوقت المتبقي", 13, "Muted", false), countdown);
            remaining.VerticalAlignment = VerticalAlignment.Center;
            var soon = Ui.Card(Ui.Row(Ui.Stack(2, upcoming, name, at), remaining));
            soon.BorderBrush = Ui.B("GoldSoft"); soon.BorderThickness = new Thickness(1);

            // The negative margin cancels each cell's 5-unit margin, so the strip's outer edges
            // line up with the cards around it.
            var times = new UniformGrid { Columns = 6, Margin = new Thickness(-5, -5, -5, 7) };
            for (int i = 0; i < 6; i++)
            {
                // After the day's last time, next is -1 and no cell is highlighted.
                bool on = i == next;
                var label = Ui.Center(Ui.T(Text.PrayerName(i, today), 14, on ? "Gold" : "Text", on));
                label.Margin = new Thickness(0, 8, 0, 2);
                var time = Ui.Center(Ui.T(Text.Time(t[i]), 17, "Text", true));
                times.Children.Add(new Border
                {
                    Background = Ui.B(on ? "GoldSoft" : "Card"), BorderBrush = on ? Ui.B("Gold") : null, BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(16), Padding = new Thickness(6, 14, 6, 14), Margin = new Thickness(5),
                    Child = new StackPanel { Children = { Ui.Icon(Ui.PrayerIcons[i], 26, Ui.B(on ? "Gold" : "Muted")), label, time } }
                });
            }

            DateTime middle, lastThird;
            Schedule.Night(today, out middle, out lastThird);
            // When custom times are enabled, that label replaces the source name.
            var source = Ui.IconText("info", Store.S.CustomEnabled ? "أوقات مخصصة" : SourceName(Schedule.SourceOf(today)), 13, Ui.B("Muted"));
            var night = Ui.IconText("moon", "منتصف الليل " + Text.Time(middle) + "   ·   الثلث الأخير من الليل " + Text.Time(lastThird), 13, Ui.B("Muted"));
            source.HorizontalAlignment = night.HorizontalAlignment = HorizontalAlignment.Left;

            return Ui.Stack(0, Ui.Card(Ui.Row(dates, bell)), soon, times, Ui.Card(Ui.Stack(8, source, night)));
        }

        /// <summary>
        /// Bundled and Fetched both name the official Umm al-Qura times. Any other source shows the
        /// name of the calculation method currently stored in the settings.
        /// </summary>
        static string SourceName(Source source)
        {
            if (source == Source.Bundled) return "أوقات أم القرى الرسمية";
            if (source == Source.Fetched) return "أوقات أم القرى الرسمية لهذا الموقع";
            return "محسوبة بطريقة " + CalcMethod.Get(Store.S.Method).Name;
        }
    }
}
