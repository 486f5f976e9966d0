/*
 * Holds six daily times per city in a compressed embedded resource, loaded once on first use and
 * queried by city id and date. The stream has a four-character header, a start date packed as an
 * integer, a day count and a city count; each city then has an id and six columns, each a 16-bit
 * starting value followed by signed-byte changes from one day to the next. Values are kept
 * interleaved, day × 6 + slot. After any load error the table is empty and days is zero, so every
 * lookup returns false.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Reflection;

namespace Miqat
{
    // جداول رسمية مضمّنة في البرنامج: ستة أوقات لكل يوم ولكل مدينة
    public static class Official
    {
        static Dictionary<int, short[]> tables;
        static DateTime first;
        static int days;

        static void Load()
        {
            // Later calls return at once, including after a failed load.
            if (tables != null) return;
            var d = new Dictionary<int, short[]>();
            try
            {
                using (var s = new GZipStream(Assembly.GetExecutingAssembly().GetManifestResourceStream("official.bin"),
                    CompressionMode.Decompress))
                using (var m = new MemoryStream())
                {
                    s.CopyTo(m); m.Position = 0;
                    using (var r = new BinaryReader(m))
                    {
                        if (new string(r.ReadChars(4)) != "UMQ1") throw new InvalidDataException("صيغة غير معروفة");
                        int f = r.ReadInt32(); days = r.ReadInt32(); int cities = r.ReadInt32();
                        // The integer packs year, month and day as year × 10000 + month × 100 +
                        // day.
                        first = new DateTime(f / 10000, f / 100 % 100, f % 100);

                        for (int n = 0; n < cities; n++)
                        {
                            int id = r.ReadInt32();
                            var a = new short[days * 6];
                            for (int p = 0; p < 6; p++)
                            {
                                short v = r.ReadInt16();
                                a[p] = v;
                                // Running sum; for example a start value of 300 with changes +1
                                // and −2 gives 300, 301, 299.
                                for (int i = 1; i < days; i++) { v = (short)(v + r.ReadSByte()); a[i * 6 + p] = v; }
                            }
                            d[id] = a;
                        }
                    }
                }
            }
            catch (Exception ex) { Store.Log("official: " + ex.Message); d.Clear(); days = 0; }
            tables = d;
        }

        public static int CityCount { get { Load(); return tables.Count; } }
        public static DateTime First { get { Load(); return first; } }
        public static DateTime Last { get { Load(); return days > 0 ? first.AddDays(days - 1) : first; } }

        public static bool TryGet(int cityId, DateTime date, int[] minutes)
        {
            Load();
            short[] a;
            if (!tables.TryGetValue(cityId, out a)) return false;
            // Only the date part counts; the first table day gives index 0.
            int i = (int)(date.Date - first).TotalDays;
            if (i < 0 || i >= days) return false;
            // minutes must hold at least six entries; it is written only when true is returned.
            for (int n = 0; n < 6; n++) minutes[n] = a[i * 6 + n];
            return true;
        }
    }
}
