/*
 * Loads the embedded country and city list once and answers location questions from it. These
 * include lookup by id or name, nearest city by great-circle distance, and Arabic name search with
 * spelling normalization. Apply and ApplyPoint write the chosen location into Store.S, taking the
 * calculation method and time zone from the city's country, or from the nearest city's country for
 * a free point. ParseLocation turns typed coordinates or map links into a latitude and longitude
 * for ApplyPoint.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace Miqat
{
    public class Country
    {
        public string Name, Method, TzId;
        /// <summary>
        /// Each city also points back to its country, so a city alone is enough to reach the method
        /// and time zone.
        /// </summary>
        public List<City> Cities = new List<City>();
    }

    public class City
    {
        public int Id;
        public string Name;
        public double Lat, Lng;
        public Country Country;
        // حيث تُفتح الخريطة عند اختيار الموقع
        public double MapLat, MapLng;
    }

    // الدول والمدن من الملف المضمّن cities.txt، واختيار الموقع
    public static class Cities
    {
        // نقطة أبعد من هذا عن أقرب مدينة لا تأخذ اسمها
        const double NearKm = 30;
        /// <summary>
        /// The list is filled on first access to All and reused afterwards.
        /// </summary>
        static List<Country> all;

        public static List<Country> All
        {
            get
            {
                if (all == null)
                {
                    var list = new List<Country>();
                    // Lines starting with '*' are countries in the form name|method|tz. Other
                    // lines are cities in the form id|name|lat|lng, and each belongs to the most
                    // recent country line. Blank lines and '#' lines are skipped.
                    using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("cities.txt"))
                    using (var r = new StreamReader(s, Encoding.UTF8))
                        for (string line; (line = r.ReadLine()) != null; )
                        {
                            if (line.Trim().Length == 0 || line.StartsWith("#")) continue;
                            string[] f = line.TrimStart('*', ' ').Split('|');
                            if (line.StartsWith("*")) list.Add(new Country { Name = f[0], Method = f[1], TzId = f[2] });
                            else list[list.Count - 1].Cities.Add(new City { Id = int.Parse(f[0]), Name = f[1],
                                Lat = double.Parse(f[2], CultureInfo.InvariantCulture), Lng = double.Parse(f[3], CultureInfo.InvariantCulture),
                                Country = list[list.Count - 1] });
                        }
                    all = list;
                }
                return all;
            }
        }

        public static Country Find(string name)
        {
            // This is an exact name match and returns null when no country has that name.
            return All.Find(c => c.Name == name);
        }

        public static City Get(int id)
        {
            // A linear scan over all cities returns null when no city has the id.
            foreach (var co in All)
                foreach (var c in co.Cities)
                    if (c.Id == id) return c;
            return null;
        }

        public static void Apply(City city)
        {
            var s = Store.S;
            // Only the settings fields are changed here. Persisting them is left to the caller.
            s.CityId = city.Id; s.Lat = city.Lat; s.Lng = city.Lng; s.LocName = city.Name; s.LocSource = "city";
            s.Method = city.Country.Method; s.TzId = city.Country.TzId;
        }

        // نقطة من الخريطة أو إحداثيات مكتوبة: الطريقة والمنطقة الزمنية من دولة أقرب مدينة
        public static void ApplyPoint(double lat, double lng, string name, string source)
        {
            double km;
            var near = Nearest(lat, lng, out km);
            var s = Store.S;
            s.CityId = 0; s.Lat = lat; s.Lng = lng; s.LocSource = source;
            s.Method = near.Country.Method; s.TzId = near.Country.TzId;
            // The name is chosen in order: a given non-blank name, then the nearest city's name if
            // it lies within NearKm, then the coordinates to four places. For example, a point 50
            // km from any city is named "21.4225, 39.8262".
            if (!string.IsNullOrWhiteSpace(name)) s.LocName = name.Trim();
            else if (km <= NearKm) s.LocName = near.Name;
            else s.LocName = lat.ToString("0.0000", CultureInfo.InvariantCulture) + ", " + lng.ToString("0.0000", CultureInfo.InvariantCulture);
        }

        public static City Nearest(double lat, double lng, out double km)
        {
            // With no cities at all, the result is null and km stays at double.MaxValue.
            City best = null; km = double.MaxValue;
            foreach (var co in All)
                foreach (var c in co.Cities)
                {
                    double d = Distance(lat, lng, c.Lat, c.Lng);
                    if (d < km) { km = d; best = c; }
                }
            return best;
        }

        static double Distance(double lat1, double lng1, double lat2, double lng2)
        {
            // This is the haversine formula with a 6371 km earth radius. Math.Min caps the
            // argument at 1 so rounding cannot push Asin out of its domain.
            double r = Math.PI / 180, dLat = (lat2 - lat1) * r, dLng = (lng2 - lng1) * r;
            double a = Math.Pow(Math.Sin(dLat / 2), 2) + Math.Cos(lat1 * r) * Math.Cos(lat2 * r) * Math.Pow(Math.Sin(dLng / 2), 2);
            return 6371 * 2 * Math.Asin(Math.Min(1, Math.Sqrt(a)));
        }

        // الاختيار الحالي كمدينة: المدينة نفسها، أو أقرب مدينة إلى النقطة
        public static City Chosen()
        {
            var s = Store.S;
            double km;
            // Get is tried first, and when it returns null the nearest city to the stored point is
            // used instead. A new City is returned carrying the stored point as MapLat and MapLng,
            // so the shared list entry is never altered.
            var c = Get(s.CityId) ?? Nearest(s.Lat, s.Lng, out km);
            return new City { Id = c.Id, Name = c.Name, Lat = c.Lat, Lng = c.Lng, Country = c.Country,
                MapLat = s.Lat, MapLng = s.Lng };
        }

        static string Normalize(string s)
        {
            // The hamza forms of alef fold to a bare alef, ta marbuta to ha, and alef maqsura to
            // ya, so spelling variants of the same name still match.
            return s.Trim().Replace('أ', 'ا').Replace('إ', 'ا').Replace('آ', 'ا').Replace('ة', 'ه').Replace('ى', 'ي');
        }

        public static List<City> Search(string text, int max)
        {
            var found = new List<City>();
            // Both the query and each city name are normalized before a substring test. A null or
            // blank query returns an empty list.
            string q = Normalize(text ?? "");
            if (q.Length == 0) return found;
            foreach (var co in All)
                foreach (var c in co.Cities)
                    if (found.Count < max && Normalize(c.Name).Contains(q)) found.Add(c);
            return found;
        }

        /// <summary>
        /// This pattern matches an optional minus sign, digits and an optional fraction, and it is
        /// used twice per pattern to capture latitude and longitude.
        /// </summary>
        const string Number = @"(-?\d+(?:\.\d+)?)";

        // إحداثيات مكتوبة (بالأرقام العربية أيضاً) أو رابط من خرائط جوجل
        public static bool ParseLocation(string text, out double lat, out double lng)
        {
            lat = lng = 0;
            if (string.IsNullOrWhiteSpace(text)) return false;
            var b = new StringBuilder();
            // After URL unescaping, Arabic-Indic digits become ASCII digits, and the Arabic
            // decimal separator and Arabic comma become '.' and ','. For example, "٢١٫٥، ٣٩٫٢"
            // becomes "21.5, 39.2".
            foreach (char ch in Uri.UnescapeDataString(text.Trim()))
                b.Append(ch >= '٠' && ch <= '٩' ? (char)('0' + ch - '٠') : ch == '٫' ? '.' : ch == '،' ? ',' : ch);
            string t = b.ToString();
            // The patterns are tried in order. The !3d/!4d place data inside a Google Maps link
            // comes first, ahead of the @lat,lng map centre, then q= or /search/ queries, and last
            // a bare pair that must be the whole text.
            Match m = Regex.Match(t, "!3d" + Number + "!4d" + Number);
            if (!m.Success) m = Regex.Match(t, "@" + Number + "," + Number + ",");
            if (!m.Success) m = Regex.Match(t, @"(?:[?&]q=|/search/)" + Number + @",\s*\+?" + Number);
            if (!m.Success) m = Regex.Match(t, @"^" + Number + @"\s*[,\s]\s*" + Number + "$");
            if (!m.Success) return false;
            lat = double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
            lng = double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
            // Out-of-range values return false, although lat and lng still hold the parsed
            // numbers.
            return Math.Abs(lat) <= 90 && Math.Abs(lng) <= 180;
        }
    }
}
