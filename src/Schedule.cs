/*
 * Produces the six daily times for the configured location as UTC instants and turns them into
 * alerts. Times caches one array per local date under a lock. On a cache miss Make picks the
 * source: custom times first, then for Umm al-Qura with the standard Asr the bundled city table or
 * the fetched table for the point, and otherwise computation. Non-custom times then get their
 * offsets and summer hour. Scheduler polls the events of three local days and hands each alert out
 * once, and Hijri and Text format what is displayed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Miqat
{
    // أوقات الصلاة للموقع المختار: الجدول الرسمي المضمّن للمدينة، أو الجدول السنوي المجلوب للنقطة، أو الحساب
    public static class Schedule
    {
        /// <summary>
        /// Keyed by local calendar date and holding that day's UTC instants; sources records which
        /// path produced each day.
        /// </summary>
        static readonly Dictionary<DateTime, DateTime[]> times = new Dictionary<DateTime, DateTime[]>();
        static readonly Dictionary<DateTime, Source> sources = new Dictionary<DateTime, Source>();
        static readonly object gate = new object();
        static TimeZoneInfo zone;

        // بعد أي تغيير في الإعدادات
        public static void Reset()
        {
            lock (gate) { times.Clear(); sources.Clear(); zone = null; }
        }

        static TimeZoneInfo Zone
        {
            get
            {
                var z = zone;   // Reset من خيط آخر قد يمحو الحقل بين القراءتين
                if (z == null)
                {
                    // An invalid zone id falls back to the machine's zone, which is cached as
                    // well, so the error is logged once per Reset.
                    try { z = TimeZoneInfo.FindSystemTimeZoneById(Store.S.TzId); }
                    catch (Exception ex) { Store.Log("zone " + Store.S.TzId + ": " + ex.Message); z = TimeZoneInfo.Local; }
                    zone = z;
                }
                return z;
            }
        }

        public static DateTime Local(DateTime utc)
        {
            return TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), Zone);
        }

        public static DateTime Today { get { return Local(Clock.UtcNow).Date; } }

        // ستة أوقات بتوقيت UTC لليوم المحلي date
        public static DateTime[] Times(DateTime date)
        {
            date = date.Date;
            lock (gate)
            {
                DateTime[] t;
                if (!times.TryGetValue(date, out t))
                {
                    Source source;
                    t = Make(date, out source);
                    times[date] = t; sources[date] = source;
                }
                // A copy is returned, so a caller that changes elements cannot alter the cached
                // day.
                return (DateTime[])t.Clone();
            }
        }

        public static Source SourceOf(DateTime date)
        {
            Times(date);
            lock (gate) return sources[date.Date];
        }

        static DateTime[] Make(DateTime date, out Source source)
        {
            var s = Store.S;
            var t = new DateTime[6];
            source = Source.Computed;
            if (s.CustomEnabled)
            {
                for (int i = 0; i < 6; i++)
                {
                    TimeSpan at;
                    // Text that does not parse becomes midnight of that day. ParseTime in the
                    // settings pages stores the padded "HH:mm" form that this accepts.
                    if (!TimeSpan.TryParseExact(s.Custom[i], "hh\\:mm", CultureInfo.InvariantCulture, out at)) at = TimeSpan.Zero;
                    t[i] = TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(date + at, DateTimeKind.Unspecified), Zone);
                }
                // Returning here skips the offsets and summer hour below, so custom times apply
                // exactly as typed.
                return t;
            }
            var m = new int[6];
            // Any other method or Asr choice skips both tables and goes straight to computation.
            bool official = s.Method == "ummalqura" && s.Asr == "standard";
            // A selected city with no bundled entry for this date still falls through to the
            // fetched table in the else branch.
            if (official && s.CityId != 0 && Official.TryGet(s.CityId, date, m)) source = Source.Bundled;
            else if (official && OfficialOnline.TryGet(s.Lat, s.Lng, date, m)) source = Source.Fetched;
            // Example: table minute 300 (05:00 Saudi time) becomes 300 − 180 = 120 minutes after
            // UTC midnight, so 02:00 UTC.
            if (source != Source.Computed)
            {
                // دقائق الجداول بالتوقيت المحلي للسعودية UTC+3
                for (int i = 0; i < 6; i++) t[i] = DateTime.SpecifyKind(date, DateTimeKind.Utc).AddMinutes(m[i] - 180);
            }
            else
            {
                double km;
                // A picked point with no city, whose nearest listed city is in Saudi Arabia,
                // triggers Ensure for the year, while this day is still computed.
                if (official && s.CityId == 0 && Cities.Nearest(s.Lat, s.Lng, out km).Country.Name == "السعودية")
                    OfficialOnline.Ensure(s.Lat, s.Lng, date.Year);
                t = Astro.Compute(date, s.Lat, s.Lng, CalcMethod.Get(s.Method), s.Asr == "hanafi", s.HighLat, Hijri.IsRamadan(date)).T;
            }
            // Example: with an offset of +2 and summer time on, that time moves 62 minutes later.
            for (int i = 0; i < 6; i++) t[i] = t[i].AddMinutes(s.Adjust[i] + (s.SummerTime ? 60 : 0));
            return t;
        }

        // منتصف الليل وبداية ثلثه الأخير، بين المغرب وفجر اليوم التالي
        public static void Night(DateTime date, out DateTime middle, out DateTime lastThird)
        {
            DateTime maghrib = Times(date)[4];
            TimeSpan night = Times(date.AddDays(1))[0] - maghrib;
            // Example: Maghrib at 15:00 UTC and the next Fajr at 02:00 UTC give an 11-hour night.
            // The middle is then 20:30 and the last third starts at 22:20.
            middle = maghrib + TimeSpan.FromTicks(night.Ticks / 2);
            lastThird = maghrib + TimeSpan.FromTicks(night.Ticks * 2 / 3);
        }

        // تنبيهات اليوم المفعّلة
        public static List<PrayerEvent> Events(DateTime date)
        {
            var list = new List<PrayerEvent>();
            if (Store.S.AlertsOff) return list;
            DateTime[] t = Times(date);
            for (int p = 0; p < 6; p++)
            {
                var c = Store.S.Prayers[p];
                if (c.PreOn) list.Add(new PrayerEvent { Kind = EventKind.Pre, Prayer = p, LocalDate = date.Date, PrayerUtc = t[p], At = t[p].AddMinutes(-c.PreMin) });
                if (c.AdhanOn) list.Add(new PrayerEvent { Kind = EventKind.Adhan, Prayer = p, LocalDate = date.Date, PrayerUtc = t[p], At = t[p] });
                // Index 1 is sunrise, which can have pre-alert and adhan entries but never an
                // iqama.
                if (c.IqamaOn && p != 1) list.Add(new PrayerEvent { Kind = EventKind.Iqama, Prayer = p, LocalDate = date.Date, PrayerUtc = t[p], At = t[p].AddMinutes(c.IqamaMin) });
            }
            return list;
        }
    }

    public class PrayerEvent
    {
        public EventKind Kind;
        public int Prayer;
        public DateTime LocalDate, PrayerUtc;
        public DateTime At;   // متى يحين التنبيه، UTC
    }

    // يعطي كل تنبيه مرة واحدة عند حلوله
    public class Scheduler
    {
        // تنبيه فات وقته بأكثر من هذا (بعد سكون الجهاز) لا يُطلق
        static readonly TimeSpan Stale = TimeSpan.FromMinutes(2);
        /// <summary>
        /// The last instant already checked; alerts at or before it are not returned again.
        /// </summary>
        DateTime last;

        public Scheduler(DateTime startUtc) { last = startUtc; }

        public List<PrayerEvent> Due(DateTime nowUtc)
        {
            var due = new List<PrayerEvent>();
            // last is left unchanged here, so alerts between the earlier clock and last stay
            // suppressed until the clock passes last again.
            if (nowUtc <= last) return due;   // الساعة رجعت: لا تكرار
            DateTime today = Schedule.Local(nowUtc).Date;
            // Three local days are scanned because an alert's instant, moved by pre or iqama
            // minutes, can fall on a neighbouring date.
            for (DateTime d = today.AddDays(-1); d <= today.AddDays(1); d = d.AddDays(1))
                foreach (var e in Schedule.Events(d))
                    if (e.At > last && e.At <= nowUtc && nowUtc - e.At < Stale) due.Add(e);
            due.Sort((a, b) => a.At.CompareTo(b.At));
            // last moves to now even when an alert was skipped. With last 10:00:00 and now
            // 10:00:05, an alert at 10:00:03 is returned. After a sleep from 09:00 to 10:00, an
            // alert at 09:30 is 30 minutes late, fails the two-minute check and is never returned.
            last = nowUtc;
            return due;
        }
    }

    public static class Hijri
    {
        static readonly UmAlQuraCalendar calendar = new UmAlQuraCalendar();

        public static bool TryGet(DateTime date, out int y, out int m, out int d)
        {
            y = m = d = 0;
            // Dates outside the calendar's range would make the Get calls throw, so they are
            // reported as not convertible.
            if (date < calendar.MinSupportedDateTime || date > calendar.MaxSupportedDateTime) return false;
            y = calendar.GetYear(date); m = calendar.GetMonth(date); d = calendar.GetDayOfMonth(date);
            return true;
        }

        public static bool IsRamadan(DateTime date)
        {
            int y, m, d;
            return TryGet(date, out y, out m, out d) && m == 9;
        }
    }

    public static class Text
    {
        public static readonly string[] Names = { "الفجر", "الشروق", "الظهر", "العصر", "المغرب", "العشاء" };

        public static string PrayerName(int i, DateTime date)
        {
            return i == 2 && date.DayOfWeek == DayOfWeek.Friday ? "الجمعة" : Names[i];
        }

        // الأرقام الهندية حين يختارها المستخدم
        public static string Digits(string s)
        {
            // With no settings loaded yet, plain digits are returned.
            if (Store.S == null || !Store.S.ArabicDigits) return s;
            var b = new StringBuilder(s.Length);
            // Each ASCII digit is offset from Arabic-Indic zero, so '7' becomes '٧'; other
            // characters are unchanged.
            foreach (char c in s) b.Append(c >= '0' && c <= '9' ? (char)('٠' + c - '0') : c);
            return b.ToString();
        }

        public static string Num(int n) { return Digits(n.ToString(CultureInfo.InvariantCulture)); }

        public static readonly string[] DayNames = { "الأحد", "الاثنين", "الثلاثاء", "الأربعاء", "الخميس", "الجمعة", "السبت" };
        public static readonly string[] MonthNames = { "يناير", "فبراير", "مارس", "أبريل", "مايو", "يونيو", "يوليو", "أغسطس", "سبتمبر", "أكتوبر", "نوفمبر", "ديسمبر" };
        public static readonly string[] HijriMonthNames = { "محرم", "صفر", "ربيع الأول", "ربيع الآخر", "جمادى الأولى", "جمادى الآخرة", "رجب", "شعبان", "رمضان", "شوال", "ذو القعدة", "ذو الحجة" };

        // لحظة UTC بتوقيت الموقع، بنظام الاثنتي عشرة ساعة: ٣:١١ م
        public static string Time(DateTime utc)
        {
            DateTime t = Schedule.Local(utc);
            // Hour 0 shows as 12 ص, 12 as 12 م and 15 as 3 م.
            int h = t.Hour % 12 == 0 ? 12 : t.Hour % 12;
            return Num(h) + ":" + Digits(t.Minute.ToString("00", CultureInfo.InvariantCulture)) + (t.Hour < 12 ? " ص" : " م");
        }

        // الثلاثاء، ١ ديسمبر ٢٠٢٦
        public static string Date(DateTime date)
        {
            // DayNames starts at Sunday to match DayOfWeek numbering, where Sunday is 0.
            return DayNames[(int)date.DayOfWeek] + "، " + Num(date.Day) + " " + MonthNames[date.Month - 1] + " " + Num(date.Year);
        }

        // ٢١ جمادى الآخرة ١٤٤٨ هـ، أو فارغ خارج مدى التقويم
        public static string HijriDate(DateTime date)
        {
            int y, m, d;
            if (!Hijri.TryGet(date, out y, out m, out d)) return "";
            return Num(d) + " " + HijriMonthNames[m - 1] + " " + Num(y) + " هـ";
        }

        // الأشهر الهجرية التي تمر بها الأيام من first إلى last: جمادى الآخرة – رجب ١٤٤٨ هـ
        public static string HijriMonths(DateTime first, DateTime last)
        {
            var b = new StringBuilder();
            int year = 0, month = 0;
            for (DateTime d = first.Date; d <= last.Date; d = d.AddDays(1))
            {
                int y, m, day;
                // Days outside the calendar and days in the month just written are skipped, so
                // each month appears once.
                if (!Hijri.TryGet(d, out y, out m, out day) || (y == year && m == month)) continue;
                // The previous year is written only when the year changes, so Dhu al-Hijjah 1447
                // into Muharram 1448 reads with both years, and two months of one year share the
                // final year.
                if (year != 0) b.Append((y != year ? " " + Num(year) : "") + " – ");
                b.Append(HijriMonthNames[m - 1]);
                year = y; month = m;
            }
            return year == 0 ? "" : b + " " + Num(year) + " هـ";
        }

        // ما بقي حتى وقت ما: ٠٢:٤٦:٤٧
        public static string Countdown(TimeSpan left)
        {
            if (left < TimeSpan.Zero) left = TimeSpan.Zero;
            // TotalHours is truncated rather than wrapped, so 26 hours and 5 minutes shows as
            // 26:05:00, not 02:05:00.
            return Digits(((int)left.TotalHours).ToString("00", CultureInfo.InvariantCulture) + ":"
                + left.Minutes.ToString("00", CultureInfo.InvariantCulture) + ":" + left.Seconds.ToString("00", CultureInfo.InvariantCulture));
        }
    }
}
