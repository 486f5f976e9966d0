/*
 * Resolves sound choices to playable file paths. A choice is "tone", the id of a recording
 * embedded as a resource, or a path to an outside audio file, and Effective falls back to the
 * default recording when none of these holds. Embedded recordings are copied into a sounds folder
 * under the data directory, and generated tones are written there once as WAV files and then
 * reused.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;

namespace Miqat
{
    // تسجيلات الأذان المضمّنة في البرنامج (الموارد sounds.<id>.wav)
    public class Recording
    {
        public string Id, Name;
        public bool Fajr;

        /// <summary>
        /// Exactly one entry is marked Fajr; DefaultFor picks it for prayer 0 and the first
        /// unmarked entry, makkah, for every other prayer.
        /// </summary>
        public static readonly List<Recording> All = new List<Recording>
        {
            new Recording { Id = "makkah", Name = "أذان مكة" },
            new Recording { Id = "madinah", Name = "أذان المدينة" },
            new Recording { Id = "fajr", Name = "أذان الفجر", Fajr = true },
        };

        public static Recording Get(string id) { return All.Find(r => r.Id == id); }
    }

    // ملفات الأصوات: تسجيل مضمّن، أو نغمة مولّدة ("tone")، أو ملف من خارج البرنامج
    public static class Sounds
    {
        static readonly string[] Audio = { ".mp3", ".wav", ".wma", ".m4a", ".aac" };
        const int Rate = 22050;

        static string Dir { get { return Path.Combine(Store.DataDir, "sounds"); } }

        public static string DefaultFor(int prayer)
        {
            var r = prayer == 0 ? Recording.All.Find(x => x.Fajr) : null;
            return (r ?? Recording.All.Find(x => !x.Fajr)).Id;
        }

        // الاختيار نفسه ما دام صالحًا، وإلا الأذان المعتاد
        public static string Effective(string id, int prayer)
        {
            // A null or empty id skips the disk check and gets the default; a path is kept only
            // while that file still exists.
            if (id == "tone" || Recording.Get(id) != null || (!string.IsNullOrEmpty(id) && File.Exists(id))) return id;
            return DefaultFor(prayer);
        }

        public static string Adhan(string id, int prayer)
        {
            id = Effective(id, prayer);
            if (id == "tone") return Made("tone.wav", 880, 0.5, 0, 0.3, 880, 0.5, 0, 0.3, 880, 0.5, 0, 0.3, 880, 0.5);
            // Outside files are returned as they are; only embedded recordings are copied out.
            if (Recording.Get(id) == null) return id;
            string file = Path.Combine(Dir, id + ".wav");
            try
            {
                // يُكتب التسجيل إذا غاب أو اختلف حجمه
                using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("sounds." + id + ".wav"))
                    if (!File.Exists(file) || new FileInfo(file).Length != s.Length)
                    {
                        Directory.CreateDirectory(Dir);
                        using (var f = File.Create(file)) s.CopyTo(f);
                    }
            }
            catch (Exception ex) { Store.Log("sound " + id + ": " + ex.Message); }
            // The target path is returned even when the copy failed, so callers get the same file
            // name either way.
            return file;
        }

        public static string Chime() { return Made("chime.wav", 880, 0.35, 660, 0.6); }

        public static List<string> List(string folder)
        {
            var files = new List<string>();
            try
            {
                if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder))
                    foreach (var f in Directory.GetFiles(folder))
                        if (Array.IndexOf(Audio, Path.GetExtension(f).ToLowerInvariant()) >= 0) files.Add(f);
            }
            catch (Exception ex) { Store.Log("sound folder: " + ex.Message); }
            // Sorted case-insensitively in the current culture, so the list reads alphabetically
            // whatever the capitalisation.
            files.Sort(StringComparer.CurrentCultureIgnoreCase);
            return files;
        }

        // ملف WAV مولّد مرة واحدة من نغمات جيبية: تردد ثم ثوانٍ، والتردد صفر صمت
        static string Made(string name, params double[] notes)
        {
            string file = Path.Combine(Dir, name);
            // An existing file is reused as is, so changing the notes passed for a name has no
            // effect until that file is deleted.
            if (File.Exists(file)) return file;
            int total = 0;
            // Each note's sample count is truncated to an int; a 0.5 s note gives 0.5 × 22050 =
            // 11025 samples, so 22050 data bytes.
            for (int n = 0; n < notes.Length; n += 2) total += (int)(notes[n + 1] * Rate);
            try
            {
                Directory.CreateDirectory(Dir);
                using (var w = new BinaryWriter(File.Create(file)))
                {
                    // Standard 44-byte PCM header: the RIFF size is 36 plus the data bytes, and
                    // the format is mono, 16-bit, at Rate samples per second, so two bytes per
                    // sample.
                    w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + total * 2); w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                    w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(Rate); w.Write(Rate * 2); w.Write((short)2); w.Write((short)16);
                    w.Write(Encoding.ASCII.GetBytes("data")); w.Write(total * 2);
                    for (int n = 0; n < notes.Length; n += 2)
                    {
                        int count = (int)(notes[n + 1] * Rate);
                        for (int i = 0; i < count; i++)
                        {
                            // بداية وخاتمة لينتان بلا طقطقة
                            double level = Math.Min(1, i / (Rate * 0.005)) * Math.Min(1, (count - i) / (Rate * 0.05));
                            w.Write((short)(12000 * level * Math.Sin(2 * Math.PI * notes[n] * i / Rate)));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Store.Log("sound " + name + ": " + ex.Message);
                // The partly written file is removed so the existence check above does not reuse
                // it next time.
                try { File.Delete(file); } catch { }
            }
            return file;
        }
    }
}
