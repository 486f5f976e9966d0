/*
 * Self-test and screenshot harness for the prayer-times application. Run always executes the fixed
 * checks in All, and on request also compares bundled Saudi cities against JSON files of official
 * minutes, fetches a year online and exercises the browser-based voices. Every result goes through
 * Check into one shared log and pair of counters, which Run writes to a file before returning 0
 * only when nothing failed. Update performs one update check and download and reports a single
 * line. Shots shows real windows off screen under a fake clock and saves PNG pictures of each
 * page, alert, theme and the icon. Most steps install fresh Settings in Store.S and call
 * Schedule.Reset after changing location or options, before reading any times.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using IO = System.IO;

namespace Miqat
{
  /// <summary>
  /// All state is static, so the log and the counters keep growing across every entry point called
  /// in the same process.
  /// </summary>
  public static class Tests
  {
    /// <summary>
    /// Collects one PASS or FAIL line per check, the TABLE lines printed at the end of All, and the
    /// closing summary line written by Run.
    /// </summary>
    static readonly StringBuilder log = new StringBuilder();
    static int failed, passed;

    /// <summary>
    /// Counts the result and appends one line. The bracketed part is added only when detail is
    /// non-null; for example a passing Hijri check logs "PASS hijri  [1448-6-21]".
    /// </summary>
    static void Check(string name, bool ok, string detail)
    {
      if (ok) passed++; else failed++;
      log.AppendLine((ok ? "PASS " : "FAIL ") + name + (detail == null ? "" : "  [" + detail + "]"));
    }

    /// <summary>
    /// Converts a UTC instant with Schedule.Local and formats it as 24-hour HH:mm with the
    /// invariant culture, so the result can be compared with literal strings on any machine.
    /// </summary>
    static string Local(DateTime utc) { return Schedule.Local(utc).ToString("HH:mm", CultureInfo.InvariantCulture); }

    /// <summary>
    /// Returns the six local times of a day as one space-separated string. The checks use index 0
    /// as Fajr, 1 as sunrise, 2 as Dhuhr, 3 as Asr, 4 as Maghrib and 5 as Isha.
    /// </summary>
    static string Day(DateTime d)
    {
      DateTime[] t = Schedule.Times(d);
      return string.Join(" ", new[] { Local(t[0]), Local(t[1]), Local(t[2]), Local(t[3]), Local(t[4]), Local(t[5]) });
    }

    /// <summary>
    /// Reads files named "&lt;cityId&gt;-*.json" from dir. Each file holds a "first" date in
    /// yyyy-MM-dd form and a "rows" array of consecutive days, each row carrying six minute-of-day
    /// values in prayer order. Every computed time must land on the row's own local date and on
    /// exactly that minute.
    /// </summary>
    static void Verify(string dir)
    {
      Store.S = new Settings(); Store.S.Fix();
      // The limit is raised from the serializer's default so that long files can be read without
      // an exception.
      var ser = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = Int32.MaxValue };
      long compared = 0; int wrong = 0, cities = 0; string first = null;
      foreach (var city in Cities.Find("السعودية").Cities)
      {
        // The city is applied and the schedule reset before any of its files are read, so its
        // times are computed for that city's location.
        Cities.Apply(city); Schedule.Reset(); cities++;
        foreach (string f in System.IO.Directory.GetFiles(dir, city.Id + "-*.json"))
        {
          var data = (Dictionary<string, object>)ser.DeserializeObject(System.IO.File.ReadAllText(f));
          // The date in "first" belongs to row 0, and each later row is one day further on.
          DateTime y = DateTime.ParseExact((string)data["first"], "yyyy-MM-dd", CultureInfo.InvariantCulture);
          foreach (object[] row in (object[])data["rows"])
          {
            DateTime[] t = Schedule.Times(y);
            for (int p = 0; p < 6; p++)
            {
              DateTime l = Schedule.Local(t[p]);
              compared++;
              // A row value is minutes since local midnight, so 335 stands for 05:35. The date
              // test also catches a time that has moved onto the previous or the next day.
              // Convert.ToInt32 accepts whichever numeric type the serializer produced.
              if (l.Date != y || l.Hour * 60 + l.Minute != Convert.ToInt32(row[p]))
              {
                wrong++; first = city.Name + " " + y.ToString("yyyy-MM-dd") + " " + p;
              }
            }
            y = y.AddDays(1);
          }
        }
      }
      // The expected count is cities × days in the official range × 6; with 160 cities and a
      // 365-day range that is 350400. A missing file or a short one therefore fails even when no
      // value was wrong.
      Check("verify all official values", wrong == 0 && compared == cities * ((Official.Last - Official.First).Days + 1) * 6, "cities=" + cities + " compared=" + compared + " expected=" + (cities * ((Official.Last - Official.First).Days + 1) * 6) + " wrong=" + wrong + " " + first);
    }

    // Each online voice is tried in turn and must answer with its own name;
    // after the first one, each must start quickly.
    static void Voices()
    {
      // Fresh settings, so the voice checks do not depend on anything All changed.
      Store.S = new Settings(); Store.S.Fix();
      EdgeVoice.Mute = true;
      // The detail shows the path that was found, or nothing when Exe is null.
      Check("edge found", EdgeVoice.Exe != null, EdgeVoice.Exe);
      // Closing and killing leftover processes first means the first Say starts the browser from
      // nothing, which is why its start time is logged as cold.
      EdgeVoice.Close(); EdgeVoice.KillStale();
      bool first = true; var starts = new List<string>(); int worstWarm = 0;
      foreach (var v in OnlineVoice.All)
      {
        bool ok = EdgeVoice.Say(v, "اقترب وقت أذان صلاة الفجر", 1, 1, () => false);
        // A reply counts only if the name the browser reported matches the voice's own Match
        // pattern; an answer in a different voice fails.
        bool heard = ok && System.Text.RegularExpressions.Regex.IsMatch(EdgeVoice.LastVoice, v.Match);
        Check("voice " + v.Id, heard, ok ? EdgeVoice.LastVoice + " start " + EdgeVoice.LastStartMs + "ms" : EdgeVoice.LastError);
        // The first start time is left out of worstWarm. If no later voice succeeds, worstWarm
        // stays 0 and "quick when warm" fails.
        if (ok) { starts.Add((first ? "cold " : "") + EdgeVoice.LastStartMs); if (!first) worstWarm = Math.Max(worstWarm, EdgeVoice.LastStartMs); }
        first = false;
      }
      Check("quick when warm", worstWarm > 0 && worstWarm < 2500, String.Join(" ", starts.ToArray()));

      // A made-up voice whose pattern matches nothing must make Say return false; LastError
      // explains why.
      Check("unknown voice fails", !EdgeVoice.Say(new OnlineVoice { Id = "x", Lang = "ar-SA", Match = "nobody" }, "اختبار", 0, 1, () => false), EdgeVoice.LastError);

      // cancel stops a long reply and leaves the browser usable; after an
      // exit the next one still works
      EdgeVoice.Say(OnlineVoice.All[0], "تجربة", 1, 1, () => false);
      // A worker waits two seconds, then raises the flag read by the Say callback and also calls
      // Cancel, so either path can stop the long phrase. The four-second limit leaves about two
      // seconds after the request for speech to stop.
      int cancel = 0; var sw = System.Diagnostics.Stopwatch.StartNew();
      System.Threading.ThreadPool.QueueUserWorkItem(_ => { System.Threading.Thread.Sleep(2000); System.Threading.Interlocked.Exchange(ref cancel, 1); EdgeVoice.Cancel(); });
      bool cancelled = !EdgeVoice.Say(OnlineVoice.All[0], "اقترب وقت أذان صلاة الفجر، اقترب وقت أذان صلاة الظهر، اقترب وقت أذان صلاة العصر، اقترب وقت أذان صلاة المغرب", 1, 1, () => cancel == 1);
      Check("cancel", cancelled && sw.Elapsed.TotalSeconds < 4, sw.Elapsed.TotalSeconds.ToString("0.0") + "s");
      // A different voice must still start in under 2.5 seconds after the cancelled reply.
      bool stays = EdgeVoice.Say(OnlineVoice.Get("fahed"), "اقترب وقت أذان صلاة العصر", 1, 1, () => false);
      Check("next voice after cancel", stays && EdgeVoice.LastStartMs < 2500, EdgeVoice.LastStartMs + "ms " + EdgeVoice.LastError);

      // The pause before counting gives the closed processes time to exit; any process still
      // reported by Stale fails the check.
      EdgeVoice.Close(); System.Threading.Thread.Sleep(1500);
      Check("closes completely", EdgeVoice.Stale().Count == 0, EdgeVoice.Stale().Count.ToString());

      // the voice must keep working, and close completely, with the
      // compatibility variable set in the environment
      Environment.SetEnvironmentVariable("__COMPAT_LAYER", "DetectorsAppHealth");
      // The variable is set in this process's environment, which a started process inherits, so
      // the browser started by Say runs with it.
      bool heardAgain = EdgeVoice.Say(OnlineVoice.Get("fahed"), "تجربة", 1, 1, () => false);
      EdgeVoice.Close(); System.Threading.Thread.Sleep(1500);
      Check("works with compatibility variable", heardAgain && EdgeVoice.Stale().Count == 0, "stale " + EdgeVoice.Stale().Count + " " + EdgeVoice.LastError);
      // Setting the variable to null removes it again, so the checks that follow run without it.
      Environment.SetEnvironmentVariable("__COMPAT_LAYER", null);

      // a browser left running on the old profile must not stop a later
      // voice from being heard
      string oldProfile = System.IO.Path.Combine(Store.DataDir, "edge-voice");
      System.Environment.SetEnvironmentVariable("__COMPAT_LAYER", "DetectorsAppHealth");
      // This starts a headless browser directly on the old profile folder, without going through
      // EdgeVoice, so a leftover browser is running before the next Say.
      System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(EdgeVoice.Exe, "--headless=new --disable-gpu --no-first-run --edge-skip-compat-layer-relaunch --user-data-dir=\"" + oldProfile + "\" about:blank") { UseShellExecute = false });
      System.Threading.Thread.Sleep(3000);
      // Requiring stuck > 0 proves that Stale actually saw the leftover browser; without it, the
      // check could pass with nothing to recover from.
      int stuck = EdgeVoice.Stale().Count;
      sw = System.Diagnostics.Stopwatch.StartNew();
      bool recovered = EdgeVoice.Say(OnlineVoice.Get("noura"), "تجربة", 1, 1, () => false);
      Check("recovers from stuck browser", stuck > 0 && recovered, "stuck processes " + stuck + ", " + sw.Elapsed.TotalSeconds.ToString("0.0") + "s " + EdgeVoice.LastError);
      EdgeVoice.Close();
      System.Environment.SetEnvironmentVariable("__COMPAT_LAYER", null);

      // be offline and the same voice asked again: the adhan must still be
      // announced (with a Windows voice) and come back quickly
      EdgeVoice.TestArgs = "--proxy-server=127.0.0.1:1 ";
      Store.S.NotifyVolume = 0;
      // This is the file expected from the Windows voice for the phrase. The loop below waits for
      // the player to reach exactly that path.
      string file = Voice.File("اقترب وقت أذان صلاة المغرب");
      Speaker.Ui = System.Windows.Threading.Dispatcher.CurrentDispatcher;
      sw = System.Diagnostics.Stopwatch.StartNew();
      // The loop pumps the dispatcher for up to 40 seconds, but the check passes only if the
      // fallback played within 20.
      Speaker.Say("hamed", "اقترب وقت أذان صلاة المغرب");
      while (sw.Elapsed.TotalSeconds < 40 && Player.Main.CurrentFile != file) Pump(200);
      Check("offline falls back to Windows voice", file != null && Player.Main.CurrentFile == file && sw.Elapsed.TotalSeconds < 20, sw.Elapsed.TotalSeconds.ToString("0.0") + "s " + EdgeVoice.LastError);
      // TestArgs is cleared so that later browser starts go online again.
      Player.Main.Stop(); EdgeVoice.TestArgs = "";
      EdgeVoice.Close();
    }

    /// <summary>
    /// Fetches 2027 online for a point at Tayma's coordinates and checks that those values are then
    /// used. It also checks that they agree with the bundled Tayma table.
    /// </summary>
    static void Online()
    {
      Store.S = new Settings(); Store.S.Fix();
      Cities.ApplyPoint(27.6283, 38.5480, "t", "map"); Schedule.Reset();
      DateTime day = new DateTime(2027, 1, 1);
      OfficialOnline.Fetch(Store.S.Lat, Store.S.Lng, 2027, null);
      // The reset after the fetch lets the schedule pick up the fetched table, which the next
      // check confirms through SourceOf.
      Schedule.Reset();
      Check("online fetched", Schedule.SourceOf(day) == Source.Fetched, null);
      // it must match the bundled official Tayma values
      int different = 0, worst = 0;
      int[] o = new int[6];
      int tayma = 0;
      // Finds Tayma's id by its Arabic name; tayma stays 0 if no city has that name.
      foreach (var c in Cities.Find("السعودية").Cities) if (c.Name == "تيماء") tayma = c.Id;
      // 2027 is not a leap year, so 365 days × 6 = 2190 times are compared. Up to 39 of them may
      // differ, and none by more than one minute.
      for (DateTime d = day; d.Year == 2027; d = d.AddDays(1))
      {
        DateTime[] t = Schedule.Times(d);
        Official.TryGet(tayma, d, o);
        for (int p = 0; p < 6; p++)
        {
          DateTime l = Schedule.Local(t[p]);
          int diff = Math.Abs(l.Hour * 60 + l.Minute - o[p]);
          if (diff > 0) different++;
          worst = Math.Max(worst, diff);
        }
      }
      Check("online matches bundled Tayma", worst <= 1 && different < 40, "different=" + different + " worst=" + worst);
    }

    /// <summary>
    /// Compares Day's HH:mm strings field by field through TimeSpan.Parse. The tolerance is
    /// inclusive, so 05:35 against 05:38 passes with minutes = 3.
    /// </summary>
    static bool Near(DateTime d, string expected, int minutes)
    {
      string[] got = Day(d).Split(' '), want = expected.Split(' ');
      for (int i = 0; i < 6; i++)
        if (Math.Abs((TimeSpan.Parse(got[i]) - TimeSpan.Parse(want[i])).TotalMinutes) > minutes) return false;
      return true;
    }

    /// <summary>
    /// Applies the first city of the country with exactly this name and resets the schedule. If no
    /// city matches it throws, which Run records as an "exception" failure.
    /// </summary>
    public static void Use(string country, string city)
    {
      foreach (var c in Cities.Find(country).Cities)
        if (c.Name == city) { Cities.Apply(c); Schedule.Reset(); return; }
      throw new Exception("city not found " + city);
    }

    /// <summary>
    /// An exception ends the sequence where it occurs, so a throw inside All also skips Verify and
    /// the online steps. The log is written even then, and the return value serves as an exit code.
    /// </summary>
    public static int Run(string file, string verify, bool online)
    {
      try
      {
        All();
        if (verify != null) Verify(verify);
        if (online) { Online(); Voices(); }
      }
      catch (Exception x) { Check("exception", false, x.ToString()); }
      log.AppendLine("passed=" + passed + " failed=" + failed);
      System.IO.File.WriteAllText(file, log.ToString(), Encoding.UTF8);
      return failed == 0 ? 0 : 1;
    }

    /// <summary>
    /// Core checks that need no network. They cover official and computed times, location parsing,
    /// the scheduler, settings upgrades, sounds, voices and the version comparison, and they end by
    /// logging reference tables.
    /// </summary>
    static void All()
    {
      Store.S = new Settings(); Store.S.Fix(); Store.S.ArabicDigits = false;
      Use("السعودية", "تيماء");
      DateTime dec = new DateTime(2026, 12, 1);
      // At least 160 cities must be bundled; the detail shows the first and last dates the tables
      // cover.
      Check("official tables loaded", Official.CityCount >= 160,
        Official.CityCount + " cities, " + Official.First.ToString("yyyy-MM-dd") + " .. " + Official.Last.ToString("yyyy-MM-dd"));
      Check("official Tayma 2026-12-01 exact", Day(dec) == "05:35 06:58 12:15 15:11 17:31 19:01", Day(dec));
      Check("from table", Schedule.SourceOf(dec) == Source.Bundled, null);
      // 200 days after the last table date lies beyond the tables, so times must be computed. The
      // same date four years earlier keeps its place in the leap-year cycle, so its times must be
      // within three minutes.
      DateTime far = Official.Last.AddDays(200);
      string expected = Day(far.AddYears(-4));
      Check("fallback after tables", Schedule.SourceOf(far) == Source.Computed && Near(far, expected, 3), Day(far) + " / " + expected);
      // Choosing the Hanafi Asr moves even a bundled date onto computed times.
      Store.S.Asr = "hanafi"; Schedule.Reset();
      Check("hanafi computed", Schedule.SourceOf(dec) == Source.Computed, null);
      Store.S.Asr = "standard"; Schedule.Reset();
      // a nearby point not on the official list must give our own computed
      // values, which agree with Umm al-Qura within a minute here
      Cities.ApplyPoint(28.63, 38.55, "t", "coords"); Schedule.Reset();
      // 28.63, 38.55 with source "coords" is not on the official list, so it uses computed times,
      // which must be within a minute of the given Umm al-Qura values.
      Check("computed near official", Schedule.SourceOf(dec) == Source.Computed && Near(dec, "05:36 07:00 12:15 15:09 17:29 18:59", 1), Day(dec));
      // a cached table must take over for the year it belongs to only
      string cache = IO.Path.Combine(Store.DataDir, "official"); IO.Directory.CreateDirectory(cache);
      // Each row is six minute-of-day values: 300 = 05:00, 400 = 06:40, 700 = 11:40, 900 = 15:00,
      // 1000 = 16:40 and 1090 = 18:10, matching the expected day string below.
      string[] rows = new string[365]; for (int i = 0; i < 365; i++) rows[i] = "300 400 700 900 1000 1090";
      // The cached file is named latitude_longitude_year with three decimals, so it applies only
      // to the point 25, 45 and only to 2027.
      IO.File.WriteAllLines(IO.Path.Combine(cache, "25.000_45.000_2027.txt"), rows);
      Cities.ApplyPoint(25, 45, "t", "map"); Schedule.Reset();
      DateTime march = new DateTime(2027, 3, 1);
      Check("fetched table used", Schedule.SourceOf(march) == Source.Fetched && Day(march) == "05:00 06:40 11:40 15:00 16:40 18:10", Day(march));
      // The check date dec falls in 2026, outside the cached year, so it falls back to computed
      // times.
      Check("fetched only that year", Schedule.SourceOf(dec) == Source.Computed, null);
      // every Saudi city must have an official table
      string bad = null;
      foreach (var c in Cities.Find("السعودية").Cities)
        if (!Official.TryGet(c.Id, dec, new int[6])) bad = c.Name;
      Check("every Saudi city has a table", bad == null, bad);
      // A map point close to Tayma with no name given takes Tayma's name and gives exactly Tayma's
      // bundled times, unlike the coords point above.
      Use("السعودية", "تيماء"); Cities.ApplyPoint(27.63, 38.55, "", "map"); Schedule.Reset();
      Check("map point named", Store.S.LocName == "تيماء" && Store.S.LocSource == "map", Store.S.LocName);
      Check("map Tayma 2026-12-01", Day(dec) == "05:35 06:58 12:15 15:11 17:31 19:01", Day(dec));
      Use("السعودية", "تيماء");
      DateTime ns, ne; Schedule.Night(dec, out ns, out ne);
      Check("night", Local(ns) == "23:33" && Local(ne) == "01:34", Local(ns) + " " + Local(ne));
      // 2026-12-01 must convert to Hijri 1448-06-21.
      int hy, hm, hd; Hijri.TryGet(dec, out hy, out hm, out hd);
      Check("hijri", hy == 1448 && hm == 6 && hd == 21, hy + "-" + hm + "-" + hd);
      // 2027-02-20 must fall in Ramadan, when Isha must come exactly 120 minutes after Maghrib; on
      // an ordinary day such as dec the gap is 90.
      DateTime rm = new DateTime(2027, 2, 20); Check("is ramadan", Hijri.IsRamadan(rm), null);
      DateTime[] rt = Schedule.Times(rm);
      Check("ramadan isha 120", (rt[5] - rt[4]).TotalMinutes == 120, Day(rm));
      Check("normal isha 90", (Schedule.Times(dec)[5] - Schedule.Times(dec)[4]).TotalMinutes == 90, null);
      // order everywhere, and dhuhr around midday on its own date
      string order = null; int n = 0;
      // For every city of every country, on the 15th of each month of 2027, the six times must
      // strictly increase. Dhuhr must also fall on its own local date with an hour from 10 to 14,
      // so 14:59 passes and 15:00 fails. n counts the city-months checked, and order keeps the
      // last failure.
      foreach (var co in Cities.All)
        foreach (var c in co.Cities)
        {
          Cities.Apply(c); Schedule.Reset();
          for (int m = 1; m <= 12; m++)
          {
            DateTime d = new DateTime(2027, m, 15); DateTime[] t = Schedule.Times(d); n++;
            for (int p = 1; p < 6; p++) if (t[p] <= t[p - 1]) order = c.Name + " " + m + " " + Day(d);
            if (Schedule.Local(t[2]).Date != d || Schedule.Local(t[2]).Hour < 10 || Schedule.Local(t[2]).Hour > 14) order = c.Name + " dhuhr " + Day(d);
          }
        }
      Check("order all cities (" + n + ")", order == null, order);
      Use("السعودية", "تيماء");
      // Baseline times for Tayma on dec; each option below is switched on, compared with this
      // baseline and switched off again.
      DateTime[] baseT = Schedule.Times(dec);
      // An adjustment of 3 on Fajr must move Fajr by exactly 3 minutes.
      Store.S.Adjust[0] = 3; Schedule.Reset();
      Check("adjust", (Schedule.Times(dec)[0] - baseT[0]).TotalMinutes == 3, null);
      Store.S.Adjust[0] = 0;
      // Summer time must move Dhuhr by exactly 60 minutes.
      Store.S.SummerTime = true; Schedule.Reset();
      Check("summer", (Schedule.Times(dec)[2] - baseT[2]).TotalMinutes == 60, null);
      Store.S.SummerTime = false;
      // With custom times on, the day must show the fixed times in the expected string instead of
      // the official ones.
      Store.S.CustomEnabled = true; Schedule.Reset();
      Check("custom", Day(dec) == "05:00 06:30 12:30 16:00 18:30 20:00", Day(dec));
      Store.S.CustomEnabled = false; Schedule.Reset();
      Store.S.Asr = "hanafi"; Schedule.Reset();
      Check("hanafi later", Schedule.Times(dec)[3] > baseT[3], Day(dec));
      Store.S.Asr = "standard"; Schedule.Reset();
      // typed coordinates and Google Maps links
      Link("27.6283, 38.5480", 27.6283, 38.548);
      // The same coordinates written with Arabic-Indic digits, the Arabic decimal separator and
      // the Arabic comma must parse to the same numbers.
      Link("٢٧٫٦٢٨٣، ٣٨٫٥٤٨٠", 27.6283, 38.548);
      // This link carries both an @ view centre and !3d/!4d values; the expected result is the
      // !3d/!4d pair, not the centre.
      Link("https://www.google.com/maps/place/x/@27.6100,38.5000,15z/data=!3m1!1e3!4m6!3m5!1s0x1:0x2!8m2!3d27.6283456!4d38.5481234", 27.6283456, 38.5481234);
      Link("https://www.google.com/maps/@24.7136,46.6753,14z", 24.7136, 46.6753);
      Link("https://maps.google.com/?q=21.4225,39.8262", 21.4225, 39.8262);
      // A search link whose longitude follows a "+" and a space, with a query string after it,
      // must still parse.
      Link("https://www.google.com/maps/search/27.601,+38.512?entry=tts", 27.601, 38.512);
      // Text with no numbers, and a pair outside the latitude and longitude ranges, must both be
      // rejected.
      double la, ln; Check("bad text", !Cities.ParseLocation("مرحبا", out la, out ln) && !Cities.ParseLocation("200, 500", out la, out ln), null);
      // An unnamed map point near Tayma must take the nearby city's method, time zone and name.
      Cities.ApplyPoint(27.7, 38.6, "", "map"); Check("point near city", Store.S.Method == "ummalqura" && Store.S.TzId == "Arab Standard Time" && Store.S.LocName == "تيماء", Store.S.LocName);
      // When a name is given, it is kept in place of the nearby city's name.
      Cities.ApplyPoint(28.5, 37.9, "مزرعتي", "map"); Check("named point", Store.S.LocName == "مزرعتي" && Store.S.Lat == 28.5, null);
      Check("search", Cities.Search("الاحساء", 5).Count == 1, null);
      Use("السعودية", "تيماء");
      // ev is Asr on dec in UTC.
      DateTime ev = Schedule.Times(dec)[3];
      // Stepping every second from 20 minutes before Asr to 30 minutes after, each event is logged
      // as Kind@minutes from Asr, truncated toward zero. Exactly a Pre at −10, the Adhan at 0 and
      // an Iqama at +10 are expected.
      var sc = new Scheduler(ev.AddMinutes(-20));
      var ids = new List<string>();
      for (DateTime t = ev.AddMinutes(-20); t <= ev.AddMinutes(30); t = t.AddSeconds(1))
        foreach (var e in sc.Due(t)) ids.Add(e.Kind + "@" + (int)(t - ev).TotalMinutes);
      Check("scheduler asr", string.Join(",", ids.ToArray()) == "Pre@-10,Adhan@0,Iqama@10", string.Join(",", ids.ToArray()));
      // Created an hour before Asr and first polled five minutes after it, the scheduler must
      // report nothing, though a Pre and the Adhan were both passed.
      sc = new Scheduler(ev.AddHours(-1));
      Check("no stale after sleep", sc.Due(ev.AddMinutes(5)).Count == 0, null);
      // Polling at ev gives the one Adhan. Going back 30 seconds and then one second past ev must
      // not report it again.
      sc = new Scheduler(ev.AddSeconds(-1));
      int atOnce = sc.Due(ev).Count;
      sc.Due(ev.AddSeconds(-30));
      Check("no repeat on clock back", atOnce == 1 && sc.Due(ev.AddSeconds(1)).Count == 0, null);
      // Turning off this prayer's adhan must leave nothing due at its time.
      Store.S.Prayers[3].AdhanOn = false; sc = new Scheduler(ev.AddSeconds(-1));
      Check("disabled adhan", sc.Due(ev).Count == 0, null);
      Store.S.Prayers[3].AdhanOn = true;
      // With every alert off, nothing fires and the day has no events. The per-prayer switches
      // must still be on, so turning alerts back on restores everything.
      Store.S.AlertsOff = true; sc = new Scheduler(ev.AddMinutes(-20));
      int silent = 0;
      for (DateTime t = ev.AddMinutes(-20); t <= ev.AddMinutes(30); t = t.AddSeconds(1)) silent += sc.Due(t).Count;
      Check("all alerts off", silent == 0 && Schedule.Events(dec).Count == 0 && Store.S.Prayers[3].PreOn && Store.S.Prayers[3].AdhanOn, silent.ToString());
      Store.S.AlertsOff = false;
      Check("all alerts back", Schedule.Events(dec).Count > 10, null);
      // 2026-12-04 is a Friday, so index 2 is named Jumu'ah that day and Dhuhr on 2026-12-01.
      Check("friday", Text.PrayerName(2, new DateTime(2026, 12, 4)) == "الجمعة" && Text.PrayerName(2, dec) == "الظهر", null);
      // iqama minutes differ per prayer: Maghrib 5, the rest 10
      var fresh = new Settings(); fresh.Fix();
      // Prayers[4] is Maghrib: its iqama defaults to 5 minutes and its Pre to 10, while Fajr,
      // Dhuhr, Asr and Isha default to 10.
      Check("default minutes", fresh.Prayers[0].IqamaMin == 10 && fresh.Prayers[2].IqamaMin == 10 && fresh.Prayers[3].IqamaMin == 10 && fresh.Prayers[4].IqamaMin == 5 && fresh.Prayers[5].IqamaMin == 10 && fresh.Prayers[4].PreMin == 10, null);
      // settings from before the current defaults get their minutes reset
      // once; a change made afterwards is kept
      var upgrade = new Settings(); upgrade.Fix(); upgrade.DefaultsVersion = 0;
      // With DefaultsVersion at 0, Fix resets these edited minutes to the defaults. The check then
      // expects a value set after that to survive a second Fix.
      upgrade.Prayers[0].IqamaMin = 20; upgrade.Prayers[4].PreMin = 15; upgrade.Fix();
      bool dropped = upgrade.Prayers[0].IqamaMin == 10 && upgrade.Prayers[4].PreMin == 10;
      upgrade.Prayers[0].IqamaMin = 25; upgrade.Fix();
      Check("old minutes updated once", dropped && upgrade.Prayers[0].IqamaMin == 25, null);
      // an empty or unknown notification voice falls back to the default one
      Check("default voice", Speaker.Effective("") == "hamed" && Speaker.Effective("salma") == "salma" && Speaker.Effective("windows") == "windows" && Speaker.Effective("none") == "none" && Speaker.Effective(@"C:\no\x.mp3") == "hamed", null);
      // A Pre event, an iqama on Friday and the adhan entry for sunrise, index 1, must each
      // produce its own fixed phrase.
      Check("phrases", App.Phrase(new PrayerEvent { Kind = EventKind.Pre, Prayer = 0, LocalDate = dec }) == "اقترب وقت أذان صلاة الفجر" &&
        App.Phrase(new PrayerEvent { Kind = EventKind.Iqama, Prayer = 2, LocalDate = new DateTime(2026, 12, 4) }) == "اقتربت إقامة صلاة الجمعة" &&
        App.Phrase(new PrayerEvent { Kind = EventKind.Adhan, Prayer = 1, LocalDate = dec }) == "حان وقت الشروق", null);
      // Save followed by Load must round-trip an edited minute and the location name, and keep six
      // prayers.
      Store.S.Prayers[4].IqamaMin = 7; Store.S.LocName = "تجربة"; Store.Save();
      Store.Load();
      Check("save/load", Store.S.Prayers[4].IqamaMin == 7 && Store.S.LocName == "تجربة" && Store.S.Prayers.Length == 6, null);
      // Generated tone and chime files must reach the given minimum sizes.
      Check("tones", new IO.FileInfo(Sounds.Adhan("tone", 2)).Length > 100000 && new IO.FileInfo(Sounds.Chime()).Length > 10000, null);
      // usual is the default sound for Dhuhr, and chosen is the second bundled recording's id.
      string usual = Sounds.DefaultFor(2), chosen = Recording.All[1].Id;
      // Empty, unknown and missing-path choices fall back to usual; a real recording id and "tone"
      // are kept. If any recording is marked for Fajr, Fajr's default must be one of them.
      Check("default sound", Sounds.Effective("", 2) == usual && Sounds.Effective("missing.mp3", 2) == usual && Sounds.Effective(@"C:\no\such.mp3", 2) == usual && Sounds.Effective(chosen, 2) == chosen && Sounds.Effective("tone", 2) == "tone" && Recording.Get(Sounds.DefaultFor(0)) != null && (!Recording.All.Exists(r => r.Fajr) || Recording.Get(Sounds.DefaultFor(0)).Fajr), Sounds.DefaultFor(0) + " " + usual);
      // Expected lengths in seconds, one per recording in Recording.All order. The loop indexes
      // this array, so the list needs at most three entries.
      double[] recordingSeconds = { 204.5, 214.9, 191.8 };
      for (int i = 0; i < Recording.All.Count; i++)
      {
        double secs = Duration(Sounds.Adhan(Recording.All[i].Id, 2));
        Check("recording " + Recording.All[i].Id, Math.Abs(secs - recordingSeconds[i]) < 3, secs.ToString("0.0") + "s");
      }

      // sound folder: files dropped into it are offered, and used once chosen
      string folder = IO.Path.Combine(Store.DataDir, "مجلد الأصوات"); IO.Directory.CreateDirectory(folder);
      // The name has a space before ".mp3" and is in Arabic, so listing and playback are tried on
      // such names.
      string aFile = IO.Path.Combine(folder, "أذان تجريبي 1 .mp3");
      // The copy is of the second recording, so its length must match recordingSeconds[1].
      IO.File.Copy(Sounds.Adhan(chosen, 2), aFile, true);
      IO.File.WriteAllText(IO.Path.Combine(folder, "ملاحظة.txt"), "x");
      // The folder holds one .mp3 and one .txt; only the .mp3 may be listed.
      Check("folder list", Sounds.List(folder).Count == 1 && Sounds.List(folder)[0] == aFile, Sounds.List(folder).Count.ToString());
      Check("external file", Sounds.Effective(aFile, 2) == aFile && Sounds.Adhan(aFile, 2) == aFile && Math.Abs(Duration(aFile) - recordingSeconds[1]) < 3, null);
      // The folder and Maghrib's file choice must survive Save and Load.
      Store.S.SoundFolder = folder; Store.S.Prayers[4].Sound = aFile; Store.Save(); Store.Load();
      Check("sound saved", Store.S.SoundFolder == folder && Store.S.Prayers[4].Sound == aFile, null);
      // a damaged file must not leave the adhan silent, and a missing one
      // must fall back to the usual sound
      string broken = IO.Path.Combine(folder, "تالف.mp3");
      // A file named .mp3 that holds only text.
      IO.File.WriteAllText(broken, "هذا ليس ملف صوت");
      Player.Main.PlayAdhan(0, broken, 2);
      // Pumps the dispatcher for up to six seconds, in 100 ms steps, until the player has moved on
      // to the usual sound.
      for (int i = 0; i < 60 && Player.Main.CurrentFile != Sounds.Adhan(usual, 2); i++) Pump(100);
      Check("broken file falls back", Player.Main.Playing && Player.Main.CurrentFile == Sounds.Adhan(usual, 2), System.IO.Path.GetFileName(Player.Main.CurrentFile ?? ""));
      Player.Main.Stop();
      // Once the chosen file is gone, the usual sound must be chosen again.
      IO.File.Delete(aFile);
      Check("deleted file falls back", Sounds.Effective(aFile, 2) == usual, null);
      // Parts compare as numbers, so 1.0.10 ranks above 1.0.9 and 1.1.0 above 1.0.99, where a text
      // comparison would give the opposite.
      Check("version compare", Updater.Compare("1.0.10", "1.0.9") > 0 && Updater.Compare("1.1.0", "1.0.99") > 0 && Updater.Compare("1.0.6", "1.0.6") == 0, null);
      Check("voice available", Voice.Available, null);
      // The synthesized phrase must produce a file of over 20000 bytes.
      string vf = Voice.File("اقترب أذان صلاة المغرب");
      Check("voice file", vf != null && new IO.FileInfo(vf).Length > 20000, vf != null ? new IO.FileInfo(vf).Length.ToString() : "null");

      // print a few days of the year for some cities into the log
      Store.S = new Settings(); Store.S.Fix();
      // Four cities on four dates each; coordinates are printed with the invariant culture so the
      // lines read the same on any machine.
      foreach (string city in new[] { "مكة المكرمة", "الرياض", "تيماء", "جازان" })
      {
        Use("السعودية", city);
        foreach (DateTime month in new[] { new DateTime(2026, 12, 1), new DateTime(2027, 2, 20), new DateTime(2027, 6, 21), new DateTime(2027, 9, 15) })
          log.AppendLine("TABLE " + city + " " + Store.S.Lat.ToString(CultureInfo.InvariantCulture) + "," + Store.S.Lng.ToString(CultureInfo.InvariantCulture) + " " + month.ToString("yyyy-MM-dd") + " : " + Day(month));
      }
    }

    /// <summary>
    /// Always returns 0. The file gets "none" with the updater's error, "ok" with version, size and
    /// path, or "rejected" with the exception message.
    /// </summary>
    public static int Update(string file)
    {
      string answer;
      try
      {
        Updater.Check();
        var f = Updater.Available;
        if (f == null) answer = "none " + Updater.Error;
        else
        {
          string path = Updater.Download(f);
          answer = "ok " + f.Version + " " + new IO.FileInfo(path).Length + " " + path;
        }
      }
      catch (Exception x) { answer = "rejected " + x.Message; }
      IO.File.WriteAllText(file, answer, Encoding.UTF8);
      return 0;
    }

    /// <summary>
    /// Opens the file in a muted MediaPlayer and pumps the dispatcher in 100 ms steps, up to five
    /// seconds, until the length is known. It returns 0 if the length never becomes available.
    /// </summary>
    static double Duration(string file)
    {
      var p = new System.Windows.Media.MediaPlayer { Volume = 0 };
      double s = 0;
      p.Open(new Uri(file));
      for (int i = 0; i < 50 && s == 0; i++) { Pump(100); if (p.NaturalDuration.HasTimeSpan) s = p.NaturalDuration.TimeSpan.TotalSeconds; }
      p.Close();
      return s;
    }

    /// <summary>
    /// Both coordinates must match within 0.000001. The check label is cut to 40 characters so long
    /// links stay readable in the log.
    /// </summary>
    static void Link(string text, double lat, double lng)
    {
      double a, b;
      bool ok = Cities.ParseLocation(text, out a, out b) && Math.Abs(a - lat) < 0.000001 && Math.Abs(b - lng) < 0.000001;
      Check("parse " + (text.Length > 40 ? text.Substring(0, 40) : text), ok, a + "," + b);
    }

    /// <summary>
    /// Runs a nested dispatcher frame that a timer ends after ms, so queued work such as layout,
    /// rendering and media events is processed while the caller waits. It needs a thread that has a
    /// dispatcher.
    /// </summary>
    static void Pump(int ms)
    {
      var frame = new System.Windows.Threading.DispatcherFrame();
      var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(ms) };
      timer.Tick += (s, e) => { timer.Stop(); frame.Continue = false; };
      timer.Start();
      System.Windows.Threading.Dispatcher.PushFrame(frame);
    }

    /// <summary>
    /// Draws the element through a VisualBrush at its actual size onto a new visual, over an
    /// optional background, and saves that visual as a PNG.
    /// </summary>
    static void Snap(FrameworkElement el, string file, System.Windows.Media.Brush background)
    {
      double w = el.ActualWidth, h = el.ActualHeight;
      var v = new System.Windows.Media.DrawingVisual();
      using (var dc = v.RenderOpen())
      {
        if (background != null) dc.DrawRectangle(background, null, new Rect(0, 0, w, h));
        // An absolute viewbox of w × h, anchored top-left with no stretching, copies the element
        // one to one.
        var brush = new System.Windows.Media.VisualBrush(el) { Stretch = System.Windows.Media.Stretch.None, AlignmentX = System.Windows.Media.AlignmentX.Left, AlignmentY = System.Windows.Media.AlignmentY.Top, ViewboxUnits = System.Windows.Media.BrushMappingMode.Absolute, Viewbox = new Rect(0, 0, w, h) };
        // Rendering a visual outside a window drops the right-to-left flip
        // the window applies above it, so the picture comes out mirrored.
        // Flip it by hand when that happens.
        var window = Window.GetWindow(el);
        if (window != null && window.FlowDirection == FlowDirection.RightToLeft && el.FlowDirection == FlowDirection.RightToLeft)
          dc.PushTransform(new System.Windows.Media.MatrixTransform(-1, 0, 0, 1, w, 0));
        dc.DrawRectangle(brush, null, new Rect(0, 0, w, h));
      }
      // Rendering at 96 DPI makes one pixel equal one device-independent unit, so the image is w ×
      // h pixels, rounded up.
      IO.File.WriteAllBytes(file, Ui.Png(Ui.Render(v, (int)Math.Ceiling(w), (int)Math.Ceiling(h), 96)));
    }

    // a window exactly as the user sees it, including the map photograph in
    // the browser over it (which lives outside WPF's rendering)
    public static void Composite(MainWindow w, string file)
    {
      // Captures the browser control into a memory stream, waiting up to ten seconds in 50 ms
      // pumps. It then draws the background, the surface stretched to the page and the captured
      // image at the browser's place. If the capture does not finish, the picture is saved without
      // it.
      var surface = w.Surface; var page = (FrameworkElement)w.Content;
      double pw = page.ActualWidth, ph = page.ActualHeight;
      System.Windows.Media.ImageSource web = null; Rect webRect = default(Rect);
      if (w.Web != null && w.Web.Visibility == Visibility.Visible && w.Web.Ready)
      {
        var buffer = new IO.MemoryStream();
        var task = w.Web.Capture(buffer);
        for (int i = 0; i < 200 && !task.IsCompleted; i++) Pump(50);
        if (task.IsCompleted && buffer.Length > 0)
        {
          buffer.Position = 0;
          web = System.Windows.Media.Imaging.BitmapFrame.Create(buffer, System.Windows.Media.Imaging.BitmapCreateOptions.None, System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
          // TranslatePoint gives the browser's top-left corner in page coordinates, which is where
          // the captured image must be drawn.
          webRect = new Rect(w.Web.TranslatePoint(new Point(0, 0), page), new Size(w.Web.ActualWidth, w.Web.ActualHeight));
        }
      }
      var v = new System.Windows.Media.DrawingVisual();
      using (var dc = v.RenderOpen())
      {
        dc.DrawRectangle(Ui.B("Bg"), null, new Rect(0, 0, pw, ph));
        dc.DrawRectangle(new System.Windows.Media.VisualBrush(surface) { Stretch = System.Windows.Media.Stretch.Fill }, null, new Rect(0, 0, pw, ph));
        if (web != null) dc.DrawImage(web, webRect);
      }
      IO.File.WriteAllBytes(file, Ui.Png(Ui.Render(v, (int)Math.Ceiling(pw), (int)Math.Ceiling(ph), 96)));
    }

    // a brand new window sometimes has not finished measuring when it is
    // first shown, which can cut a control off to the right; measuring,
    // arranging and updating first makes the picture the same whether that
    // window is alone or inside the application
    static void Detached(FrameworkElement el, string file)
    {
      // Measuring with unlimited space gives the element its natural size, which the arrange then
      // uses.
      el.Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));
      el.Arrange(new Rect(el.DesiredSize));
      el.UpdateLayout(); Pump(150);
      IO.File.WriteAllBytes(file, Ui.Png(Ui.Render(el, (int)Math.Ceiling(el.ActualWidth), (int)Math.Ceiling(el.ActualHeight), 96)));
    }

    /// <summary>
    /// Fixed scale, a chosen city (MIQAT_CITY, or Tayma by default) and a fake UTC clock keep the
    /// pictures the same from run to run. Windows are placed at x = −6000, not activated and not in
    /// the taskbar. Any exception is written to error.txt and the method returns 1.
    /// </summary>
    public static int Shots(string dir)
    {
      IO.Directory.CreateDirectory(dir);
      Player.Silent = true;
      try
      {
        MainWindow.FixedScale = true;
        Store.S = new Settings(); Store.S.Fix();
        Use("السعودية", Environment.GetEnvironmentVariable("MIQAT_CITY") ?? "تيماء");
        // 09:24:13 UTC is the morning view; the evening view later sets 13:50:05 UTC and calls
        // Tick so the window picks up the new time.
        Clock.Fake = new DateTime(2026, 12, 1, 9, 24, 13, DateTimeKind.Utc);
        var w = new MainWindow
        {
          WindowStartupLocation = WindowStartupLocation.Manual, Left = -6000, Top = 0,
          ShowActivated = false, ShowInTaskbar = false
        };
        w.Show(); Pump(500);
        Snap(w.Surface, IO.Path.Combine(dir, "home.png"), null);
        // Restyle is called after each change to AlertsOff so the home page shows it before the
        // picture.
        Store.S.AlertsOff = true; w.Restyle(); Pump(300);
        Snap(w.Surface, IO.Path.Combine(dir, "home-off.png"), null);
        Store.S.AlertsOff = false; w.Restyle(); Pump(300);
        Clock.Fake = new DateTime(2026, 12, 1, 13, 50, 5, DateTimeKind.Utc); w.Tick(); Pump(300);
        Snap(w.Surface, IO.Path.Combine(dir, "home-evening.png"), null);
        // settings pages in normal mode
        string sounds = IO.Path.Combine(Store.DataDir, "أصواتي"); IO.Directory.CreateDirectory(sounds);
        // A text file with an .mp3 name, so the sound list has an entry to show; the folder is
        // used only when no city override is set.
        IO.File.WriteAllText(IO.Path.Combine(sounds, "أذان الفجر.mp3"), "x");
        if (Environment.GetEnvironmentVariable("MIQAT_CITY") == null) Store.S.SoundFolder = sounds;
        foreach (var page in new[] { "calendar", "settings", "location", "method", "adjust", "summer", "format", "theme", "update", "alerts", "pre", "adhan", "iqama", "general" })
        {
          // Each page is opened, given 300 ms of pumping, and saved twice: the surface alone and
          // the full window with the map.
          w.Go(page); Pump(300);
          Snap(w.Surface, IO.Path.Combine(dir, page + ".png"), null);
          // and the whole window, with the map in the browser
          w.Full(IO.Path.Combine(dir, page + "-full.png"));
        }
        // the adjust page with custom times switched on
        Store.S.CustomEnabled = true; Store.S.AlertStyle = "popup"; Schedule.Reset();
        // Custom times and the popup style are on for this one picture and switched back
        // afterwards.
        w.Go("adjust"); Pump(200);
        w.Full(IO.Path.Combine(dir, "adjust-custom-full.png"));
        Store.S.CustomEnabled = false; Schedule.Reset();
        // An Asr adhan event for today, reused for the alert pictures with different styles, kinds
        // and prayers.
        var testEv = new PrayerEvent { Kind = EventKind.Adhan, Prayer = 3, LocalDate = Schedule.Today, PrayerUtc = Schedule.Times(Schedule.Today)[3] };
        Store.S.AlertStyle = "window"; Detached(new AlertWindow(App.Describe(testEv, true)).Surface, IO.Path.Combine(dir, "alert-window.png"));
        Store.S.AlertStyle = "popup"; Detached(new AlertWindow(App.Describe(testEv, true)).Surface, IO.Path.Combine(dir, "alert-popup.png"));
        testEv.Kind = EventKind.Iqama; testEv.Prayer = 4;
        Detached(new AlertWindow(App.Describe(testEv, false)).Surface, IO.Path.Combine(dir, "alert-iqama.png"));
        var setup = new SetupWindow
        {
          WindowStartupLocation = WindowStartupLocation.Manual, Left = -6000, Top = 0,
          ShowActivated = false, ShowInTaskbar = false
        };
        setup.Show(); Pump(300);
        Snap(setup.Surface, IO.Path.Combine(dir, "setup.png"), Ui.B("Bg"));
        setup.Close();
        // The map opens at the chosen city's map coordinates; the nine-second pump is the only
        // wait between showing it and taking its picture.
        var map = new MapWindow(Cities.Chosen().MapLat, Cities.Chosen().MapLng)
        {
          WindowStartupLocation = WindowStartupLocation.Manual, Left = -6000, Top = 0,
          ShowActivated = false, ShowInTaskbar = false
        };
        map.Show(); Pump(9000);
        Snap((FrameworkElement)map.Content, IO.Path.Combine(dir, "map.png"), Ui.B("Bg"));
        map.Close();
        // daylight mode
        Store.S.Theme = "light"; Ui.ReloadTheme(); w.Restyle();
        // Light theme pages use a "day-" prefix; the theme is reloaded and the window restyled
        // before they are taken.
        foreach (var page in new[] { "home", "calendar", "settings", "theme", "location", "adjust", "alerts", "adhan", "general" })
        {
          w.Go(page); Pump(300);
          Snap(w.Surface, IO.Path.Combine(dir, "day-" + page + ".png"), null);
        }
        testEv.Kind = EventKind.Adhan; testEv.Prayer = 3;
        Store.S.AlertStyle = "window"; Detached(new AlertWindow(App.Describe(testEv, true)).Surface, IO.Path.Combine(dir, "day-alert-window.png"));
        Store.S.AlertStyle = "popup"; Detached(new AlertWindow(App.Describe(testEv, true)).Surface, IO.Path.Combine(dir, "day-alert-popup.png"));
        var setupDay = new SetupWindow
        {
          WindowStartupLocation = WindowStartupLocation.Manual, Left = -6000, Top = 0,
          ShowActivated = false, ShowInTaskbar = false
        };
        setupDay.Show(); Pump(300);
        Snap(setupDay.Surface, IO.Path.Combine(dir, "day-setup.png"), Ui.B("Bg"));
        setupDay.Close();
        // The dark theme is restored before the icon and logo are drawn.
        Store.S.Theme = "dark"; Ui.ReloadTheme(); w.Restyle();
        Ui.MakeIcon(IO.Path.Combine(dir, "icon.ico"));
        var logoView = Ui.LogoImage(256);
        Detached(logoView, IO.Path.Combine(dir, "logo.png"));

        w.ReallyClose = true; w.Close();
        return 0;
      }
      catch (Exception x) { IO.File.WriteAllText(IO.Path.Combine(dir, "error.txt"), x.ToString(), Encoding.UTF8); return 1; }
    }

  }
}
