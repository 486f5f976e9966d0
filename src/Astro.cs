/*
 * Computes one day's six prayer times in UTC from the sun's position for a given latitude,
 * longitude and calculation method. CalcMethod supplies the twilight angles or a fixed isha
 * interval, and Compute builds a SolarDay for the date and the next day. It reads sunrise, sunset,
 * transit, asr, fajr and isha from hour-angle searches, then applies high-latitude limits. Each
 * time is kept raw in Raw and rounded to the minute in T. Longitude is east-positive, so mean noon
 * falls at 12 - lng/15 hours UTC.
 */
using System;
using System.Collections.Generic;

namespace Miqat
{
    /// <summary>
    /// One calculation method. Fajr always comes from FajrAngle, while isha comes from IshaAngle
    /// only when IshaInterval is zero.
    /// </summary>
    public class CalcMethod
    {
        public string Id, Name;
        public double FajrAngle, IshaAngle;
        public int IshaInterval;          // دقائق بعد المغرب؛ 0 يعني استخدام الزاوية
        public int IshaIntervalRamadan;   // فترة العشاء خلال رمضان عند بعض الجهات

        static CalcMethod M(string id, string name, double fajr, double isha, int interval, int ramadan)
        {
            return new CalcMethod { Id = id, Name = name, FajrAngle = fajr, IshaAngle = isha,
                IshaInterval = interval, IshaIntervalRamadan = ramadan };
        }

        /// <summary>
        /// Order matters: the first entry is what Get falls back to, and methods with a 90-minute
        /// interval carry an IshaAngle of 0 that Compute never reads.
        /// </summary>
        public static readonly List<CalcMethod> All = new List<CalcMethod>
        {
            M("ummalqura", "أم القرى (مكة المكرمة)", 18.5, 0, 90, 120),
            M("mwl", "رابطة العالم الإسلامي", 18, 17, 0, 0),
            M("egypt", "الهيئة المصرية للمساحة", 19.5, 17.5, 0, 0),
            M("karachi", "جامعة العلوم الإسلامية (كراتشي)", 18, 18, 0, 0),
            M("dubai", "دبي", 18.2, 18.2, 0, 0),
            M("kuwait", "الكويت", 18, 17.5, 0, 0),
            M("qatar", "قطر", 18, 0, 90, 0),
            M("algeria", "الجزائر", 18, 17, 0, 0),
            M("tunisia", "تونس", 18, 18, 0, 0),
            M("morocco", "المغرب", 19, 17, 0, 0),
            M("turkey", "تركيا", 18, 17, 0, 0),
            M("singapore", "سنغافورة وماليزيا وإندونيسيا", 20, 18, 0, 0),
            M("isna", "أمريكا الشمالية (ISNA)", 15, 15, 0, 0),
            M("france", "فرنسا (زاوية 12)", 12, 12, 0, 0),
        };

        /// <summary>
        /// Linear search by exact, case-sensitive id; an unknown or null id quietly yields the
        /// first entry rather than failing.
        /// </summary>
        public static CalcMethod Get(string id)
        {
            foreach (var m in All)
                if (m.Id == id) return m;
            return All[0];
        }
    }

    /// <summary>
    /// Both arrays are indexed 0 to 5 in the order fajr, sunrise, dhuhr, asr, maghrib, isha, and
    /// Compute fills every slot.
    /// </summary>
    public class DayTimes
    {
        public DateTime[] T = new DateTime[6];   // UTC مقرّبة: fajr sunrise dhuhr asr maghrib isha
        public DateTime[] Raw = new DateTime[6]; // الأوقات قبل التقريب
    }

    /// <summary>حساب أوقات الصلاة من موقع الشمس. كل الأوقات بتوقيت UTC.</summary>
    public static class Astro
    {
        /// <summary>
        /// Degree-based trig wrappers below use these, so every angle in this class is in degrees.
        /// </summary>
        const double D2R = Math.PI / 180, R2D = 180 / Math.PI;
        // ثوانٍ تُضاف لكل وقت قبل التقريب في طريقة أم القرى
        static readonly int[] UmmAlQuraRounding = { 31, -29, 30, 31, 30, 30 };

        static double Sin(double d) { return Math.Sin(d * D2R); }
        static double Cos(double d) { return Math.Cos(d * D2R); }
        static double Tan(double d) { return Math.Tan(d * D2R); }
        /// <summary>
        /// Wraps v into [0, max) even for negatives, e.g. Norm(-30, 360) = -30 - 360·(-1) = 330.
        /// </summary>
        static double Norm(double v, double max) { return v - max * Math.Floor(v / max); }
        static double Unwind(double a) { return Norm(a, 360); }
        /// <summary>
        /// Maps an angle into [-180, 180], e.g. 350 → 350 - 360·Round(0.972) = -10, so a small
        /// correction is not read as almost a full turn.
        /// </summary>
        static double QuadrantShift(double a)
        {
            return (a >= -180 && a <= 180) ? a : a - 360 * Math.Round(a / 360);
        }

        /// <summary>
        /// Julian day at 0h UT by the usual Gregorian formula; 2000-01-01 gives year 1999, month
        /// 13, a = 19, b = -13, and 2452653 + 428 + 1 - 13 - 1524.5 = 2451544.5.
        /// </summary>
        static double JulianDay(int year, int month, int day)
        {
            if (month <= 2) { year -= 1; month += 12; }
            int a = year / 100;
            int b = 2 - a + a / 4;
            return Math.Floor(365.25 * (year + 4716)) + Math.Floor(30.6001 * (month + 1)) + day + b - 1524.5;
        }

        class Solar { public double Declination, RightAscension, SiderealTime, EquationOfTime; }

        /// <summary>
        /// T is Julian centuries from the J2000 epoch. The result holds declination and right
        /// ascension in degrees and sidereal time adjusted by the Dl/Dr terms. Equation of time is
        /// in minutes, at four minutes per degree.
        /// </summary>
        static Solar Coordinates(double jd)
        {
            double T = (jd - 2451545) / 36525;
            double L0 = Unwind(280.4664567 + 36000.76983 * T + 0.0003032 * T * T);
            double Lm = Unwind(218.3165 + 481267.8813 * T);
            double Om = Unwind(125.04452 - 1934.136261 * T + 0.0020708 * T * T + T * T * T / 450000);
            double M = Unwind(357.52911 + 35999.05029 * T - 0.0001537 * T * T);
            double C = (1.914602 - 0.004817 * T - 0.000014 * T * T) * Sin(M)
                       + (0.019993 - 0.000101 * T) * Sin(2 * M) + 0.000289 * Sin(3 * M);
            double Node = 125.04 - 1934.136 * T;
            double App = Unwind(L0 + C - 0.00569 - 0.00478 * Sin(Node));
            double Sid = Unwind(280.46061837 + 360.98564736629 * (jd - 2451545)
                                + 0.000387933 * T * T - T * T * T / 38710000);
            double Dl = -0.0047777777777777775 * Sin(Om) - 0.00036666666666666667 * Sin(2 * L0)
                        - 6.38888888888889e-05 * Sin(2 * Lm) + 0.00005833333333333333 * Sin(2 * Om);
            double Dr = 0.0025555555555555553 * Cos(Om) + 0.00015833333333333332 * Cos(2 * L0)
                        + 2.777777777777778e-05 * Cos(2 * Lm) - 2.4999999999999998e-05 * Cos(2 * Om);
            double Ec = 23.439291 - 0.013004167 * T - 0.0000001639 * T * T + 0.0000005036 * T * T * T;
            double Ac = Ec + 0.00256 * Cos(Node);

            var r = new Solar();
            r.Declination = Math.Asin(Sin(Ac) * Sin(App)) * R2D;
            r.RightAscension = Unwind(Math.Atan2(Cos(Ac) * Sin(App), Cos(App)) * R2D);
            r.SiderealTime = Sid + Dl * Cos(Ec + Dr);
            r.EquationOfTime = (Norm(L0 - 0.0057183 - r.RightAscension + 180, 360) - 180) * 4;
            return r;
        }

        /// <summary>
        /// Three-point interpolation with the centre value first; n is the day fraction from y2.
        /// With y1 = 10, y2 = 12, y3 = 15 and n = 0.5: a = 2, b = 3, c = 1, giving 12 + 0.25·5.5 =
        /// 13.375.
        /// </summary>
        static double Interpolate(double y2, double y1, double y3, double n)
        {
            double a = y2 - y1, b = y3 - y2, c = b - a;
            return y2 + n / 2 * (a + b + n * c);
        }

        /// <summary>
        /// Same as Interpolate but the differences are unwound, so right ascension passing 360→0
        /// does not jump: y1 = 359, y2 = 0.5 gives a = Unwind(-358.5) = 1.5.
        /// </summary>
        static double InterpolateAngles(double y2, double y1, double y3, double n)
        {
            double a = Unwind(y2 - y1), b = Unwind(y3 - y2), c = b - a;
            return y2 + n / 2 * (a + b + n * c);
        }

        /// <summary>
        /// Returns fajr in UTC hours directly from the hour angle and equation of time at a fixed
        /// offset into the day, skipping SolarDay's iteration; it returns NaN when the sun never
        /// sinks to -angle.
        /// </summary>
        static double UmmAlQuraFajr(DateTime date, double lat, double lng, double angle)
        {
            Solar c = Coordinates(JulianDay(date.Year, date.Month, date.Day) + 0.7916666666666666);
            double n = (Sin(-angle) - Sin(lat) * Sin(c.Declination)) / (Cos(lat) * Cos(c.Declination));
            if (n < -1 || n > 1) return double.NaN;
            return 12 - lng / 15 - c.EquationOfTime / 60 - Math.Acos(n) * R2D / 15;
        }

        /// <summary>يحسب أوقات يوم واحد مقرّبة لأقرب دقيقة.</summary>
        public static DayTimes Compute(DateTime date, double lat, double lng, CalcMethod method,
                                       bool hanafi, string highLat, bool ramadan)
        {
            // Latitude is clamped to ±65.5, so polar inputs are computed as if at that limit.
            lat = Math.Max(-65.5, Math.Min(65.5, lat));
            var today = new SolarDay(date, lat, lng);
            var tomorrow = new SolarDay(date.AddDays(1), lat, lng);
            // Both use the same altitude of -50 arcminutes; NaN here means the sun does not cross
            // it that day.
            double sunrise = today.HourAngle(-50 / 60.0, false);
            double sunset = today.HourAngle(-50 / 60.0, true);
            // Tomorrow's sunrise is shifted by 24 so nightTime is a positive span in hours from
            // sunset.
            double nextSunrise = tomorrow.HourAngle(-50 / 60.0, false) + 24;
            double nightTime = nextSunrise - sunset;
            double shadowFactor = hanafi ? 2 : 1;
            // The asr altitude is the one where shadow length equals the object's noon shadow plus
            // one (or two for hanafi) object lengths.
            double asrAngle = Math.Atan(1 / (shadowFactor + Tan(Math.Abs(lat - today.Declination)))) * R2D;
            double asr = today.HourAngle(asrAngle, true);
            // For this method only, asr is refined once using the declination interpolated at the
            // first asr estimate instead of the noon value.
            if (method.Id == "ummalqura" && !double.IsNaN(asr)) {
                asrAngle = Math.Atan(1 / (shadowFactor + Tan(Math.Abs(lat - today.DeclinationAt(asr))))) * R2D;
                asr = today.HourAngle(asrAngle, true);
            }
            double fajr = method.Id == "ummalqura"
                ? UmmAlQuraFajr(date, lat, lng, method.FajrAngle)
                : today.HourAngle(-method.FajrAngle, false);
            // Under a high-latitude rule fajr is never earlier than sunrise minus the portion of
            // the night, e.g. angle rule, 18° and a 10 h night give a bound of sunrise - 3 h.
            if (highLat != "none") {
                double night = sunrise - NightPortion(highLat, method.FajrAngle) * nightTime;
                if (double.IsNaN(fajr) || fajr < night) fajr = night;
            } else if (double.IsNaN(fajr)) {
                // With no rule, a fajr the sun never reaches falls back to the middle of the
                // night.
                fajr = sunrise - nightTime / 2;
            }
            // A positive interval overrides the isha angle; in Ramadan the Ramadan interval
            // replaces it only when it is also positive (90 → 120 for ummalqura).
            double isha; bool fixedIsha = method.IshaInterval > 0;
            int interval = method.IshaInterval;
            if (fixedIsha) {
                if (ramadan && method.IshaIntervalRamadan > 0) interval = method.IshaIntervalRamadan;
                isha = double.NaN;  // يُحسب من «المغرب + فترة»، وليس من زاوية الشمس أبداً
            } else {
                isha = today.HourAngle(-method.IshaAngle, true);
                if (highLat != "none") {
                    double night = sunset + NightPortion(highLat, method.IshaAngle) * nightTime;
                    if (double.IsNaN(isha) || isha > night) isha = night;
                } else if (double.IsNaN(isha)) {
                    isha = sunset + nightTime / 2;
                }
            }
            var r = new DayTimes();
            // Order here fixes the index meaning in DayTimes and in UmmAlQuraRounding.
            double[] hours = { fajr, sunrise, today.Transit, asr, sunset,
                               fixedIsha ? sunset + interval / 60.0 : isha };
            for (int k = 0; k < 6; k++) {
                r.Raw[k] = At(date, hours[k]);
                // The ummalqura method shifts each raw time by its per-prayer seconds before
                // rounding, e.g. fajr 05:12:00 + 31 s → 05:12:31 → 05:13.
                r.T[k] = RoundMinute(r.Raw[k].AddSeconds(method.Id == "ummalqura" ? UmmAlQuraRounding[k] : 0));
            }
            // Isha is rebuilt from the rounded maghrib, so it stays exactly interval minutes after
            // it: maghrib 18:10:20 + 30 s rounds to 18:11, isha becomes 19:41 for 90 minutes.
            if (fixedIsha) r.T[5] = r.T[4].AddMinutes(interval); // العشاء = المغرب المُعدّل + الفترة
            return r;
        }

        /// <summary>
        /// Any rule other than "middle" or "seventh" uses the angle form, e.g. 18° → 0.3 of the
        /// night.
        /// </summary>
        static double NightPortion(string rule, double angle)
        {
            if (rule == "middle") return 0.5;
            if (rule == "seventh") return 1.0 / 7;
            return angle / 60;   // "angle"
        }

        /// <summary>
        /// Hours may be negative or above 24 and then spill into the neighbouring day; 5.5 gives
        /// 05:30:00 UTC on date.
        /// </summary>
        static DateTime At(DateTime date, double hours)
        {
            return DateTime.SpecifyKind(date.Date, DateTimeKind.Utc).AddSeconds(Math.Round(hours * 3600));
        }

        /// <summary>
        /// Rounds half up: 12:34:30 becomes 12:35, 12:34:29 stays 12:34. The result is always
        /// tagged UTC.
        /// </summary>
        static DateTime RoundMinute(DateTime t)
        {
            long ticks = t.Ticks + TimeSpan.TicksPerMinute / 2;
            return new DateTime(ticks - ticks % TimeSpan.TicksPerMinute, DateTimeKind.Utc);
        }

        /// <summary>
        /// Holds the sun's coordinates for the previous, current and next day so times within the
        /// day can be interpolated; m0 is the approximate transit as a fraction of the UTC day.
        /// </summary>
        class SolarDay
        {
            double lat, lng, m0;
            Solar prev, cur, next;
            public double Transit;
            public double Declination { get { return cur.Declination; } }

            public SolarDay(DateTime date, double latitude, double longitude)
            {
                lat = latitude;
                lng = longitude;
                double jd = JulianDay(date.Year, date.Month, date.Day);
                prev = Coordinates(jd - 1);
                cur = Coordinates(jd);
                next = Coordinates(jd + 1);
                // Approximate transit from right ascension, longitude and sidereal time, first
                // wrapped into [0, 1).
                m0 = Norm((cur.RightAscension - lng - cur.SiderealTime) / 360, 1);
                double hoursLater = (12 - lng / 15) / 24;
                // Keeps m0 within half a day of mean noon in UTC, e.g. lng 39.75 gives hoursLater
                // = 9.35/24 ≈ 0.39.
                if (m0 - hoursLater > 0.5) m0 -= 1;
                if (hoursLater - m0 > 0.5) m0 += 1;
                double sidereal = Unwind(cur.SiderealTime + 360.985647 * m0);
                double solarLng = Unwind(InterpolateAngles(
                    cur.RightAscension, prev.RightAscension, next.RightAscension, m0));
                double correction = QuadrantShift(sidereal + lng - solarLng);
                // One correction step using interpolated sidereal time and right ascension,
                // converted to UTC hours after midnight.
                Transit = (m0 + correction / -360) * 24;
            }

            /// <summary>
            /// Takes UTC hours after this day's midnight and interpolates declination across the
            /// three days.
            /// </summary>
            public double DeclinationAt(double hoursUtc)
            {
                return Interpolate(cur.Declination, prev.Declination, next.Declination, hoursUtc / 24);
            }

            /// <summary>
            /// Returns UTC hours when the sun is at altitude, before or after transit, starting
            /// from the noon declination and applying one correction step.
            /// </summary>
            public double HourAngle(double altitude, bool afterTransit)
            {
                double numerator = Sin(altitude) - Sin(lat) * Sin(cur.Declination);
                double denominator = Cos(lat) * Cos(cur.Declination);
                double cos = numerator / denominator;
                if (cos < -1 || cos > 1) return double.NaN; // الشمس لا تبلغ هذا الارتفاع اليوم
                double hour = Math.Acos(cos) * R2D;
                double approx = afterTransit ? m0 + hour / 360 : m0 - hour / 360;
                double sidereal = Unwind(cur.SiderealTime + 360.985647 * approx);
                double rightAscension = Unwind(InterpolateAngles(
                    cur.RightAscension, prev.RightAscension, next.RightAscension, approx));
                double declination = Interpolate(cur.Declination, prev.Declination, next.Declination, approx);
                double hourAngle = sidereal + lng - rightAscension;
                double actualAltitude = Math.Asin(Sin(lat) * Sin(declination)
                    + Cos(lat) * Cos(declination) * Cos(hourAngle)) * R2D;
                // Newton-style step: altitude error divided by the rate of altitude change with
                // hour angle, as a day fraction.
                double delta = (actualAltitude - altitude) / (360 * Cos(declination) * Cos(lat) * Sin(hourAngle));
                return (approx + delta) * 24;
            }
        }
    }
}
