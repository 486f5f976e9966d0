using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace Miqat.Tests
{
    public class PlaceTests : Fresh
    {
        static readonly DateTime Dec = new DateTime(2026, 12, 1);

        /// <summary>
        /// Checks the six times are strictly increasing, and that Dhuhr (index 2) falls at 11 or 12
        /// local time on the same date.
        /// </summary>
        static void InOrder(DateTime day)
        {
            var t = Schedule.Times(day);
            for (int p = 1; p < 6; p++) Assert.True(t[p] > t[p - 1], Day(day));
            DateTime dhuhr = Schedule.Local(t[2]);
            Assert.Equal(day, dhuhr.Date);
            Assert.InRange(dhuhr.Hour, 11, 12);
        }

        [Fact]
        public void SaudiCityAndForeignPointGiveOrderedLocalTimes()
        {
            Use("تيماء");
            InOrder(Dec);
            double lat, lng;
            Assert.True(Cities.ParseLocation("30.0444, 31.2357", out lat, out lng));
            // Every settings change is followed by Schedule.Reset so that the times are
            // recomputed.
            Cities.ApplyPoint(lat, lng, "بيتي", "coords"); Schedule.Reset();
            Assert.Equal("egypt", Store.S.Method);
            Assert.Equal(Source.Computed, Schedule.SourceOf(Dec));
            InOrder(Dec);
            // the zone is Cairo's (UTC+2), not the machine's
            Assert.Equal(2, (Schedule.Local(Schedule.Times(Dec)[2]) - Schedule.Times(Dec)[2]).TotalHours);
        }

        [Fact]
        public void AdjustSummerCustomAndHanafiChangeTheTimes()
        {
            Use("تيماء");
            var baseT = Schedule.Times(Dec);
            // Adjust[0] shifts Fajr by whole minutes, here +3.
            Store.S.Adjust[0] = 3; Schedule.Reset();
            Assert.Equal(3, (Schedule.Times(Dec)[0] - baseT[0]).TotalMinutes);
            Store.S.Adjust[0] = 0; Store.S.SummerTime = true; Schedule.Reset();
            Assert.All(Enumerable.Range(0, 6), i => Assert.Equal(60, (Schedule.Times(Dec)[i] - baseT[i]).TotalMinutes));
            Store.S.SummerTime = false; Store.S.CustomEnabled = true; Schedule.Reset();
            Assert.Equal("05:00 06:30 12:30 16:00 18:30 20:00", Day(Dec));
            Store.S.CustomEnabled = false; Store.S.Asr = "hanafi"; Schedule.Reset();
            // Hanafi Asr lands more than 30 minutes after the default Asr.
            Assert.True(Schedule.Times(Dec)[3] > baseT[3].AddMinutes(30));
        }

        [Fact]
        public void IshaIsLaterInRamadanAndTheNightIsSplitFromMaghribToFajr()
        {
            Use("تيماء");
            var ramadan = new DateTime(2027, 2, 20);
            Assert.True(Hijri.IsRamadan(ramadan));
            Assert.Equal(120, (Schedule.Times(ramadan)[5] - Schedule.Times(ramadan)[4]).TotalMinutes);
            Assert.Equal(90, (Schedule.Times(Dec)[5] - Schedule.Times(Dec)[4]).TotalMinutes);
            DateTime middle, last;
            Schedule.Night(Dec, out middle, out last);
            DateTime maghrib = Schedule.Times(Dec)[4], fajr = Schedule.Times(Dec.AddDays(1))[0];
            // Example: Maghrib 17:30 and next Fajr 05:30 are 12 h apart. The middle is 23:30 and
            // the last third starts at 01:30.
            Assert.Equal(maghrib.AddTicks((fajr - maghrib).Ticks / 2), middle);
            Assert.Equal(maghrib.AddTicks((fajr - maghrib).Ticks * 2 / 3), last);
        }

        [Fact]
        public void FetchedYearTableIsUsedForItsYearOnly()
        {
            string dir = Path.Combine(Store.DataDir, "official"); Directory.CreateDirectory(dir);
            // File name pattern is lat_lng_year with three decimals. Each of the 365 lines holds
            // six minute counts after local midnight.
            File.WriteAllLines(Path.Combine(dir, "25.000_45.000_2027.txt"), Enumerable.Repeat("300 400 700 900 1000 1090", 365));
            // Only 2026 is blocked, so December 2026 is computed without starting a download.
            NoFetch(25, 45, 2026);
            Cities.ApplyPoint(25, 45, "t", "map"); Schedule.Reset();
            var march = new DateTime(2027, 3, 1);
            Assert.Equal(Source.Fetched, Schedule.SourceOf(march));
            // 300→05:00, 400→06:40, 700→11:40, 900→15:00, 1000→16:40, 1090→18:10.
            Assert.Equal("05:00 06:40 11:40 15:00 16:40 18:10", Day(march));
            Assert.Equal(Source.Computed, Schedule.SourceOf(Dec));
        }

        // OfficialOnline.Fetch downloads through MapView, a WPF class that Mono cannot load: a Saudi point's
        // background fetch is marked as already under way, so that Schedule does not start it.
        static void NoFetch(double lat, double lng, int year)
        {
            var t = typeof(OfficialOnline);
            // The private Key and busy members are looked up by name, so renaming them breaks this
            // helper at run time.
            string key = (string)t.GetMethod("Key", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { lat, lng, year });
            ((System.Collections.Generic.HashSet<string>)t.GetField("busy", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Add(key);
        }

        [Theory]
        [InlineData("27.6283, 38.5480", 27.6283, 38.548)]
        [InlineData("٢٧٫٦٢٨٣، ٣٨٫٥٤٨٠", 27.6283, 38.548)]
        [InlineData("https://www.google.com/maps/place/x/@27.6100,38.5000,15z/data=!3m1!1e3!4m6!3m5!1s0x1:0x2!8m2!3d27.6283456!4d38.5481234", 27.6283456, 38.5481234)]
        [InlineData("https://www.google.com/maps/@24.7136,46.6753,14z", 24.7136, 46.6753)]
        [InlineData("https://maps.google.com/?q=21.4225,39.8262", 21.4225, 39.8262)]
        [InlineData("https://www.google.com/maps/search/27.601,+38.512?entry=tts", 27.601, 38.512)]
        public void ParseLocationReadsTypedNumbersAndMapLinks(string text, double lat, double lng)
        {
            double a, b;
            Assert.True(Cities.ParseLocation(text, out a, out b));
            Assert.Equal(lat, a, 6);
            Assert.Equal(lng, b, 6);
        }

        [Theory]
        [InlineData("مرحبا")]
        [InlineData("200, 500")]
        [InlineData("")]
        public void ParseLocationRefusesWhatIsNoPlace(string text)
        {
            double a, b;
            Assert.False(Cities.ParseLocation(text, out a, out b));
        }

        [Fact]
        public void PointTakesNearestCountryAndItsNameOnlyWhenNear()
        {
            Use("الرياض");
            // Near a listed city, its name is taken, but CityId 0 keeps the point from using that
            // city's table.
            Cities.ApplyPoint(27.7, 38.6, "", "map");
            Assert.Equal("تيماء", Store.S.LocName);
            Assert.Equal(0, Store.S.CityId);
            Assert.Equal("map", Store.S.LocSource);
            Cities.ApplyPoint(28.5, 37.9, "مزرعتي", "coords");
            Assert.Equal("مزرعتي", Store.S.LocName);
            Assert.Equal(28.5, Store.S.Lat);
            Cities.ApplyPoint(41.0, 29.0, "", "map");
            Assert.Equal("turkey", Store.S.Method);
            Assert.Equal("Turkey Standard Time", Store.S.TzId);
            Cities.ApplyPoint(30.5, 18.0, "", "map");   // the Libyan desert, far from any city
            Assert.DoesNotContain(Cities.All.SelectMany(c => c.Cities), c => c.Name == Store.S.LocName);
        }

        [Fact]
        public void SearchIgnoresHamzaAndTaMarbuta()
        {
            // A bare alef finds the hamza spelling, and final ha finds ta marbuta. The last
            // argument caps the result count.
            Assert.Equal("الأحساء", Cities.Search("الاحساء", 5).Single().Name);
            Assert.Contains(Cities.Search("مكه", 5), c => c.Name == "مكة المكرمة");
            Assert.Equal(3, Cities.Search("ا", 3).Count);
        }

        [Fact]
        public void HijriIsUmmAlQura()
        {
            int y, m, d;
            Assert.True(Hijri.TryGet(new DateTime(2026, 12, 1), out y, out m, out d));
            Assert.Equal(new[] { 1448, 6, 21 }, new[] { y, m, d });
            // A date outside the calendar table gives false.
            Assert.False(Hijri.TryGet(new DateTime(2090, 1, 1), out y, out m, out d));
        }
    }

    public class AlertTests : Fresh
    {
        static readonly DateTime Dec = new DateTime(2026, 12, 1);

        /// <summary>
        /// Steps one second at a time. Each hit is labelled with its whole-minute offset from ev,
        /// truncated toward zero.
        /// </summary>
        static string Run(Scheduler sc, DateTime ev, int from, int to)
        {
            var ids = new System.Collections.Generic.List<string>();
            for (DateTime t = ev.AddMinutes(from); t <= ev.AddMinutes(to); t = t.AddSeconds(1))
                foreach (var e in sc.Due(t)) ids.Add(e.Kind + "@" + (int)(t - ev).TotalMinutes);
            return string.Join(",", ids);
        }

        [Fact]
        public void SchedulerGivesEachSwitchedOnAlertOnceAtItsTime()
        {
            Use("تيماء");
            DateTime ev = Schedule.Times(Dec)[4];
            // Maghrib is index 4. With PreMin 10 and IqamaMin 5, the alerts fall at −10, 0 and +5.
            Assert.Equal("Pre@-10,Adhan@0,Iqama@5", Run(new Scheduler(ev.AddMinutes(-20)), ev, -20, 30));
            Store.S.Prayers[4].PreOn = false; Store.S.Prayers[4].IqamaMin = 15;
            Assert.Equal("Adhan@0,Iqama@15", Run(new Scheduler(ev.AddMinutes(-20)), ev, -20, 30));
            Store.S.AlertsOff = true;
            Assert.Equal("", Run(new Scheduler(ev.AddMinutes(-20)), ev, -20, 30));
            Assert.Empty(Schedule.Events(Dec));
            Store.S.AlertsOff = false;
            // 6 adhans + 5 pre-alerts + 5 iqamas.
            Assert.Equal(16, Schedule.Events(Dec).Count);   // no iqama for sunrise, no pre for Maghrib
        }

        [Fact]
        public void SchedulerSkipsStaleAlertsAndRepeatsNothingWhenTheClockGoesBack()
        {
            Use("تيماء");
            DateTime ev = Schedule.Times(Dec)[3];
            // Alerts already past when Due is first called, here five minutes late, are dropped.
            Assert.Empty(new Scheduler(ev.AddHours(-1)).Due(ev.AddMinutes(5)));
            var sc = new Scheduler(ev.AddSeconds(-1));
            Assert.Single(sc.Due(ev));
            // When the clock goes back 30 s, the alert already given is not repeated.
            Assert.Empty(sc.Due(ev.AddSeconds(-30)));
            Assert.Empty(sc.Due(ev.AddSeconds(1)));
        }

        [Fact]
        public void PhrasesNameThePrayerAndFriday()
        {
            Assert.Equal("اقترب وقت أذان صلاة الفجر", App.Phrase(new PrayerEvent { Kind = EventKind.Pre, Prayer = 0, LocalDate = Dec }));
            // 2026-12-04 is a Friday, so Dhuhr (prayer 2) takes the Friday wording.
            Assert.Equal("اقتربت إقامة صلاة الجمعة", App.Phrase(new PrayerEvent { Kind = EventKind.Iqama, Prayer = 2, LocalDate = new DateTime(2026, 12, 4) }));
            Assert.Equal("حان وقت الشروق", App.Phrase(new PrayerEvent { Kind = EventKind.Adhan, Prayer = 1, LocalDate = Dec }));
            Assert.Equal("حان وقت صلاة العصر", App.Phrase(new PrayerEvent { Kind = EventKind.Adhan, Prayer = 3, LocalDate = Dec }));
        }

        [Fact]
        public void DescribeGivesTitlePhraseTimeAndSoundByKind()
        {
            Use("تيماء");
            var fri = new DateTime(2026, 12, 4);
            var evs = Schedule.Events(Dec); evs.AddRange(Schedule.Events(fri));
            Func<EventKind, int, DateTime, bool, string> d = (k, p, day, sound) =>
            {
                var a = App.Describe(evs.Find(e => e.Kind == k && e.Prayer == p && e.LocalDate == day), sound);
                return a.Prayer + "|" + a.Title + "|" + a.Phrase + "|" + a.Time + "|" + a.Sound;
            };
            Assert.Equal("0|قبل أذان الفجر|اقترب وقت أذان صلاة الفجر|5:34 ص|False", d(EventKind.Pre, 0, Dec, false));
            Assert.Equal("3|أذان العصر|حان وقت صلاة العصر|3:11 م|True", d(EventKind.Adhan, 3, Dec, true));
            Assert.Equal("1|الشروق|حان وقت الشروق|6:59 ص|False", d(EventKind.Adhan, 1, Dec, false));
            Assert.Equal("2|الإقامة لصلاة الجمعة|اقتربت إقامة صلاة الجمعة|12:16 م|False", d(EventKind.Iqama, 2, fri, false));
        }

        [Fact]
        public void DayLongRunAcrossMidnightWithoutIqama()
        {
            Use("تيماء");
            foreach (var p in Store.S.Prayers) p.IqamaOn = false;
            DateTime start = Schedule.Times(Dec)[2].AddHours(2);   // 14:15 on the 1st to 14:15 on the 2nd
            var sc = new Scheduler(start);
            var got = new System.Collections.Generic.List<string>();
            for (DateTime t = start.AddSeconds(1); t <= start.AddDays(1); t = t.AddSeconds(1))
                foreach (var e in sc.Due(t))
                {
                    // Each alert comes out at exactly its own second.
                    Assert.Equal(e.At, t);
                    got.Add(e.Kind + "" + e.Prayer + "/" + e.LocalDate.Day);
                }
            Assert.Equal("Pre3/1,Adhan3/1,Pre4/1,Adhan4/1,Pre5/1,Adhan5/1,Pre0/2,Adhan0/2,Pre1/2,Adhan1/2,Pre2/2,Adhan2/2", string.Join(",", got));
        }
    }

    public class SettingsTests : Fresh
    {
        [Fact]
        public void DefaultsUpgradeOnceAndRoundTrip()
        {
            var s = Store.S;
            Assert.Equal(new[] { 10, 10, 10, 10, 5, 10 }, s.Prayers.Select(p => p.IqamaMin));
            Assert.All(s.Prayers, p => Assert.True(p.PreOn && p.AdhanOn && p.PreMin == 10));
            // With DefaultsVersion 0, Fix resets these to the defaults. Once the version is
            // current, Fix keeps the user's value.
            s.DefaultsVersion = 0; s.Prayers[0].IqamaMin = 20; s.Prayers[4].PreMin = 15; s.Fix();
            Assert.Equal(10, s.Prayers[0].IqamaMin);
            Assert.Equal(10, s.Prayers[4].PreMin);
            s.Prayers[0].IqamaMin = 25; s.Fix();
            Assert.Equal(25, s.Prayers[0].IqamaMin);

            s.Prayers[4].IqamaMin = 7; s.LocName = "تجربة"; s.Adjust[5] = -2; Store.Save();
            // Clearing S first makes the asserts read what came from the file.
            Store.S = null; Store.Load();
            Assert.Equal(7, Store.S.Prayers[4].IqamaMin);
            Assert.Equal(25, Store.S.Prayers[0].IqamaMin);
            Assert.Equal("تجربة", Store.S.LocName);
            Assert.Equal(-2, Store.S.Adjust[5]);
        }

        [Fact]
        public void DamagedOrPartialSettingsFileGivesDefaults()
        {
            Directory.CreateDirectory(Store.DataDir);
            string file = Path.Combine(Store.DataDir, "settings.json");
            File.WriteAllText(file, "{ not json");
            Store.Load();
            Assert.Equal(6, Store.S.Prayers.Length);
            // Known fields are kept. A short Adjust is padded to six, and a null Prayers is
            // replaced by defaults.
            File.WriteAllText(file, "{\"Theme\":\"light\",\"Adjust\":[1],\"Prayers\":null}");
            Store.Load();
            Assert.Equal("light", Store.S.Theme);
            Assert.Equal(6, Store.S.Adjust.Length);
            Assert.Equal(5, Store.S.Prayers[4].IqamaMin);
            Assert.Equal("05:00", Store.S.Custom[0]);
        }

        [Fact]
        public void DigitsFollowTheSetting()
        {
            Assert.Equal("12:05", Text.Digits("12:05"));
            Store.S.ArabicDigits = true;
            Assert.Equal("١٢:٠٥", Text.Digits("12:05"));
        }
    }
}
