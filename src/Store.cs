/*
 * Holds the persisted settings and the log. Load reads settings.json from the data folder and
 * falls back to defaults when the file is missing or unreadable. It then always runs Fix, so
 * consumers can rely on six-entry arrays and known option values. Save writes the static S back
 * through a temporary file. Clock supplies the current UTC time, which can be pinned for
 * screenshots.
 */
using System;
using System.IO;
using System.Web.Script.Serialization;

namespace Miqat
{
    // إعدادات صلاة واحدة: التنبيه قبل الأذان، الأذان، الإقامة
    public class PrayerSettings
    {
        public bool PreOn = true, AdhanOn = true, IqamaOn = true;
        public int PreMin = 10, IqamaMin = 10;
        public string Sound = "";
    }

    public class Settings
    {
        // يرتفع عند تغيير الدقائق الافتراضية، فتعود إليها الإعدادات القديمة مرة واحدة
        public const int CurrentDefaults = 2;

        public string Theme = "dark";
        public bool ArabicDigits = true;
        public string LocName = "", LocSource = "";
        public int CityId;
        public double Lat = 21.4225, Lng = 39.8262;   // مكة المكرمة حتى يُختار الموقع
        public string Method = "ummalqura", TzId = "Arab Standard Time", Asr = "standard", HighLat = "angle";
        public int[] Adjust = new int[6];
        public bool SummerTime;
        public bool CustomEnabled;
        public string[] Custom;
        public bool AlertsOff;
        public string AlertStyle = "window";
        public string NotifyVoice = "hamed";
        public string SoundFolder = "";
        public int NotifyVolume = 80, AdhanVolume = 100;
        public double Scale = 1;
        public bool AutoUpdate = true;
        /// <summary>
        /// Absent from older files, so it reads as 0 and triggers the one-time reset in Fix.
        /// </summary>
        public int DefaultsVersion;
        public PrayerSettings[] Prayers;

        static readonly string[] CustomDefaults = { "05:00", "06:30", "12:30", "16:00", "18:30", "20:00" };

        /// <summary>
        /// Prayer index 4 defaults to a 5-minute iqama; all others default to 10.
        /// </summary>
        static int DefaultIqama(int prayer) { return prayer == 4 ? 5 : 10; }

        // يكمل ما ينقص بعد القراءة من الملف
        public void Fix()
        {
            if (Theme != "light") Theme = "dark";
            if (LocName == null) LocName = "";
            if (LocSource == null) LocSource = "";
            if (string.IsNullOrEmpty(Method)) Method = "ummalqura";
            if (string.IsNullOrEmpty(TzId)) TzId = "Arab Standard Time";
            if (Asr != "hanafi") Asr = "standard";
            if (string.IsNullOrEmpty(HighLat)) HighLat = "angle";
            if (Adjust == null || Adjust.Length != 6) Adjust = new int[6];
            if (Custom == null || Custom.Length != 6) Custom = (string[])CustomDefaults.Clone();
            if (AlertStyle != "popup") AlertStyle = "window";
            if (NotifyVoice == null) NotifyVoice = "";
            if (SoundFolder == null) SoundFolder = "";
            if (Scale < 0.8 || Scale > 1.6) Scale = 1;
            // An array that is too short or too long is rebuilt to six entries, keeping existing
            // ones by index. A four-entry array keeps 0–3 and gets new entries for 4 (iqama 5) and
            // 5 (iqama 10).
            if (Prayers == null || Prayers.Length != 6)
            {
                var p = new PrayerSettings[6];
                for (int i = 0; i < 6; i++) p[i] = Prayers != null && i < Prayers.Length && Prayers[i] != null ? Prayers[i] : new PrayerSettings { IqamaMin = DefaultIqama(i) };
                Prayers = p;
            }
            for (int i = 0; i < 6; i++)
            {
                if (Prayers[i] == null) Prayers[i] = new PrayerSettings { IqamaMin = DefaultIqama(i) };
                if (Prayers[i].Sound == null) Prayers[i].Sound = "";
                // Runs only while DefaultsVersion is behind; setting it to CurrentDefaults below
                // makes every later Fix leave the user's minutes alone.
                if (DefaultsVersion < CurrentDefaults) { Prayers[i].PreMin = 10; Prayers[i].IqamaMin = DefaultIqama(i); }
            }
            DefaultsVersion = CurrentDefaults;
        }
    }

    public static class Store
    {
        public static Settings S;
        public static string DataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Miqat");
        static readonly object gate = new object();

        static string File_ { get { return Path.Combine(DataDir, "settings.json"); } }

        public static void Log(string text)
        {
            try
            {
                // The lock serialises appends, because Log is also called from pool threads in
                // Speaker.
                lock (gate)
                {
                    Directory.CreateDirectory(DataDir);
                    File.AppendAllText(Path.Combine(DataDir, "log.txt"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + text + Environment.NewLine);
                }
            }
            catch { }
        }

        public static void Load()
        {
            Settings s = null;
            try { if (File.Exists(File_)) s = new JavaScriptSerializer().Deserialize<Settings>(File.ReadAllText(File_)); }
            catch (Exception ex) { Log("settings: " + ex.Message); }
            S = s ?? new Settings();
            S.Fix();
        }

        public static void Save()
        {
            try
            {
                Directory.CreateDirectory(DataDir);
                // Writing to a .tmp file first means a failed serialise or write leaves the old
                // settings file in place.
                File.WriteAllText(File_ + ".tmp", new JavaScriptSerializer().Serialize(S));
                if (File.Exists(File_)) File.Delete(File_);
                File.Move(File_ + ".tmp", File_);
            }
            catch (Exception ex) { Log("save: " + ex.Message); }
        }
    }

    public static class Clock
    {
        // وقت ثابت يحل محل الآن، لالتقاط الصور
        public static DateTime? Fake;
        /// <summary>
        /// When Fake is set, it replaces the real time for every caller of UtcNow.
        /// </summary>
        public static DateTime UtcNow { get { return Fake ?? DateTime.UtcNow; } }
    }
}
