/*
 * Supplies official yearly prayer-time tables per location, falling back to nothing when none is
 * stored so callers can use Astro instead. Tables are keyed by latitude and longitude to three
 * decimals plus year, stored as text files and cached in memory. Ensure queues background Fetch
 * calls, which convert and check the server reply, write it atomically, drop the cache entry and
 * raise Updated. All shared dictionaries are touched only under gate, and a failed key is not
 * retried for 15 minutes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;

namespace Miqat
{
    /// <summary>أوقات أم القرى الرسمية لموقع معين.
    /// تُجلب من الخادم في ملفات سنوية وتُحفظ محلياً؛
    /// بلا شبكة تبقى حسابات <see cref="Astro"/>.</summary>
    public static class OfficialOnline
    {
        const string Api = "https://umqserv.kacst.gov.sa/api/v1/Prayer/GetPrayerByYear";
        public const string Server = "umqserv.kacst.gov.sa";
        /// <summary>
        /// Caches misses as null too, so a file appearing later is only seen after Fetch removes
        /// the key.
        /// </summary>
        static readonly Dictionary<string, short[]> memory = new Dictionary<string, short[]>();
        /// <summary>
        /// Time of each key's last failed fetch, used for the 15-minute backoff.
        /// </summary>
        static readonly Dictionary<string, DateTime> failed = new Dictionary<string, DateTime>();
        /// <summary>
        /// Keys with a fetch queued or running, so Ensure never starts two for one key.
        /// </summary>
        static readonly HashSet<string> busy = new HashSet<string>();
        static readonly object gate = new object();
        /// <summary>يُطلق هذا الحدث عند اكتمال جلب جدول جديد.</summary>
        public static event Action Updated;

        /// <summary>
        /// E.g. 21.5, 39.25, 2024 → "21.500_39.250_2024"; nearby points that round alike share a
        /// table.
        /// </summary>
        static string Key(double lat, double lng, int year)
        {
            return lat.ToString("0.000", CultureInfo.InvariantCulture) + "_" +
                   lng.ToString("0.000", CultureInfo.InvariantCulture) + "_" + year;
        }

        static string FilePath(string key)
        {
            return Path.Combine(Store.DataDir, "official", key + ".txt");
        }

        /// <summary>الوقت الرسمي لـ<paramref name="date"/> أو false إن لم يُجلب بعد.</summary>
        public static bool TryGet(double lat, double lng, DateTime date, int[] minutes)
        {
            // Copies the date's six minute values; 1 February has day index 31, read from entries
            // 186 to 191.
            short[] table = Table(Key(lat, lng, date.Year), date.Year);
            if (table == null) return false;
            int day = date.DayOfYear - 1;
            for (int i = 0; i < 6; i++) minutes[i] = table[day * 6 + i];
            return true;
        }

        static short[] Table(string key, int year)
        {
            short[] cached;
            lock (gate)
            {
                // Loads from disk at most once per key; any read or parse error is logged and
                // cached as null.
                if (memory.TryGetValue(key, out cached)) return cached;
                try
                {
                    cached = null;
                    string path = FilePath(key);
                    if (File.Exists(path)) cached = Parse(File.ReadAllLines(path), year);
                }
                catch (Exception ex) { Store.Log("official file: " + ex.Message); }
                memory[key] = cached;
                return cached;
            }
        }

        /// <summary>سطر لكل يوم من أيام السنة: الفجر والشروق والظهر والعصر والمغرب والعشاء بالدقائق.</summary>
        static short[] Parse(string[] lines, int year)
        {
            // Needs exactly one line per day of that year, each with six space-separated numbers;
            // a wrong count yields null, a bad number throws into Table's catch.
            int days = DateTime.IsLeapYear(year) ? 366 : 365;
            if (lines.Length != days) return null;
            short[] table = new short[days * 6];
            for (int d = 0; d < days; d++)
            {
                string[] cols = lines[d].Split(' ');
                if (cols.Length != 6) return null;
                for (int i = 0; i < 6; i++)
                    table[d * 6 + i] = short.Parse(cols[i], CultureInfo.InvariantCulture);
            }
            return table;
        }

        /// <summary>يبدأ الجلب في الخلفية إن لزم. عند النجاح تُطلق <see cref="Updated"/>.</summary>
        public static void Ensure(double lat, double lng, params int[] years)
        {
            foreach (int year in years)
            {
                string key = Key(lat, lng, year);
                // Skips years already loaded, in flight, or failed within the last 15 minutes.
                if (Table(key, year) != null) continue;
                lock (gate)
                {
                    DateTime at;
                    if (busy.Contains(key) ||
                        (failed.TryGetValue(key, out at) && (DateTime.UtcNow - at).TotalMinutes < 15))
                        continue;
                    busy.Add(key);
                }
                // The key is reserved in busy before queueing; Fetch always frees it in its
                // finally block.
                ThreadPool.QueueUserWorkItem(param => Fetch(lat, lng, year, key));
            }
        }

        public static bool Busy { get { lock (gate) return busy.Count > 0; } }

        /// <summary>
        /// A null key is rebuilt from the coordinates; on success the table appears on the next
        /// Table call and Updated is raised.
        /// </summary>
        public static void Fetch(double lat, double lng, int year, string key)
        {
            bool ok = false;
            try
            {
                key = key ?? Key(lat, lng, year);
                string url = Api + "?lang=ar&format=24&yg=" + year +
                    "&lat=" + lat.ToString("0.000", CultureInfo.InvariantCulture) +
                    "&lon=" + lng.ToString("0.000", CultureInfo.InvariantCulture) + "&zone=3";
                string json = System.Text.Encoding.UTF8.GetString(MapView.Download(url));
                string[] lines = Convert(json, year, lat, lng);
                string path = FilePath(key);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // Writing to a temporary file and then moving it means Table never reads a
                // half-written file.
                File.WriteAllLines(path + ".tmp", lines);
                if (File.Exists(path)) File.Delete(path);
                File.Move(path + ".tmp", path);
                // Clearing the cached null forces the next Table call to read the new file.
                lock (gate) { memory.Remove(key); failed.Remove(key); }
                ok = true;
            }
            catch (Exception ex)
            {
                Store.Log("official fetch " + year + ": " + ex.Message);
                lock (gate) failed[key] = DateTime.UtcNow;
            }
            finally { lock (gate) busy.Remove(key); }
            // Raised outside the lock and after busy is cleared, so handlers can call back into
            // this class.
            Action h = Updated;
            if (ok && h != null) h();
        }

        /// <summary>يحوّل رد الخادم إلى أسطر، ويرفض الرد إن اختلفت الأوقات عن الحساب كثيراً.</summary>
        static string[] Convert(string json, int year, double lat, double lng)
        {
            var js = new System.Web.Script.Serialization.JavaScriptSerializer
                { MaxJsonLength = int.MaxValue };
            // Expects a JSON array of one object per day; wrong shapes raise cast or key
            // exceptions that Fetch logs as a failure.
            object[] arr = (object[])js.DeserializeObject(json);
            int days = DateTime.IsLeapYear(year) ? 366 : 365;
            if (arr.Length != days) throw new InvalidDataException("عدد الأيام " + arr.Length);
            string[] keys = { "fajr", "sunrise", "dhuhr", "asr", "maghrib", "isha" };
            CalcMethod ummQura = CalcMethod.Get("ummalqura");
            var lines = new string[days];
            for (int i = 0; i < days; i++)
            {
                var day = (Dictionary<string, object>)arr[i];
                var date = new DateTime(year, 1, 1).AddDays(i);
                // Each day's date must start with the expected yyyy-MM-dd, so the array order
                // matches day of year.
                if (!((string)day["date"]).StartsWith(date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)))
                    throw new InvalidDataException("تاريخ غير متوقع");
                var pt = (Dictionary<string, object>)day["prayerTimes"];
                var cols = new string[6];
                for (int k = 0; k < 6; k++)
                {
                    Match m = Regex.Match((string)pt[keys[k]], @"^(\d\d):(\d\d)$");
                    if (!m.Success) throw new InvalidDataException("وقت غير صالح");
                    // "04:37" becomes 4·60 + 37 = 277 minutes after midnight.
                    int minute = int.Parse(m.Groups[1].Value) * 60 + int.Parse(m.Groups[2].Value);
                    cols[k] = minute.ToString(CultureInfo.InvariantCulture);
                    // Every 30th day (indexes 0, 30, 60…) is compared with Astro at UTC+3,
                    // matching zone=3 in the request; a gap over 5 minutes, or 35 for isha,
                    // rejects the whole year.
                    if (i % 30 == 0)
                    {
                        DateTime local = Astro.Compute(date, lat, lng, ummQura, false, "angle",
                            Hijri.IsRamadan(date)).T[k].AddHours(3);
                        if (Math.Abs(local.Hour * 60 + local.Minute - minute) > (k == 5 ? 35 : 5))
                            throw new InvalidDataException("الأوقات المستلمة بعيدة عن الحساب");
                    }
                }
                lines[i] = string.Join(" ", cols);
            }
            return lines;
        }
    }
}
