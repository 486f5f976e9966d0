/*
 * Plays audio files through one shared WPF MediaPlayer and reports start and stop through Changed.
 * An adhan request keeps the default recording for that prayer as a one-shot fallback. If opening
 * throws, or the player later raises MediaFailed, Failed tries that file once and then stops.
 * Voice turns Arabic text into a WAV file with an installed Windows Arabic voice and keeps one
 * file per distinct text for reuse.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Speech.Synthesis;
using System.Text;
using System.Windows.Media;

namespace Miqat
{
    // مشغّل الأذان والتنبيهات، على خيط الواجهة
    public class Player
    {
        public static readonly Player Main = new Player();
        // لا يشغّل شيئًا، لالتقاط الصور
        public static bool Silent;
        // يرتفع حين يبدأ التشغيل أو يقف، لتحديث زر التشغيل
        public event Action Changed;
        public string CurrentFile { get; private set; }
        public bool Playing { get; private set; }

        readonly MediaPlayer media = new MediaPlayer();
        /// <summary>
        /// Only PlayAdhan sets this, and Failed clears it before use, so one failure leads to at
        /// most one retry.
        /// </summary>
        string fallback;
        int volume;

        Player()
        {
            media.MediaEnded += delegate { Set(false); };
            // Failures that surface after Open has returned arrive here rather than in Start's
            // catch.
            media.MediaFailed += (s, e) => Failed(e.ErrorException);
        }

        public void Play(string file, int volume)
        {
            fallback = null;
            Start(file, volume);
        }

        // إن تعذّر الملف المختار أُذّن بالتسجيل المعتاد
        public void PlayAdhan(int volume, string sound, int prayer)
        {
            fallback = Sounds.Adhan(Sounds.DefaultFor(prayer), prayer);
            Start(Sounds.Adhan(sound, prayer), volume);
        }

        public void Stop()
        {
            fallback = null;
            // Clearing fallback first stops a late failure of the stopped file from starting the
            // default recording.
            media.Stop(); media.Close();
            Set(false);
        }

        void Start(string file, int level)
        {
            if (Silent || file == null) return;
            CurrentFile = file; volume = level;
            try
            {
                media.Open(new Uri(Path.GetFullPath(file)));
                // Clamped to 0–100 and scaled to the player's 0–1 range: 40 gives 0.4, 150 gives
                // 1.0 and −5 gives 0.
                media.Volume = Math.Max(0, Math.Min(100, level)) / 100.0;
                media.Play();
                Set(true);
            }
            catch (Exception ex) { Failed(ex); }
        }

        void Failed(Exception ex)
        {
            Store.Log("player " + CurrentFile + ": " + (ex == null ? "" : ex.Message));
            string next = fallback; fallback = null;
            // When the fallback is the same file that just failed, a retry would fail again, so
            // playback is closed instead.
            if (next != null && next != CurrentFile) Start(next, volume);
            else { media.Close(); Set(false); }
        }

        void Set(bool playing)
        {
            Playing = playing;
            // The handler is copied first so it cannot become null between the check and the call.
            var h = Changed;
            if (h != null) h();
        }
    }

    // صوت ويندوز العربي: الجملة تُنطق مرة في ملف WAV يُحفظ ويُعاد
    public static class Voice
    {
        static string Arabic()
        {
            try
            {
                // Gives the name of the first enabled installed voice whose culture language is
                // Arabic, or null when there is none or an error occurs.
                using (var s = new SpeechSynthesizer())
                    foreach (var v in s.GetInstalledVoices())
                        if (v.Enabled && v.VoiceInfo.Culture.TwoLetterISOLanguageName == "ar") return v.VoiceInfo.Name;
            }
            catch (Exception ex) { Store.Log("voice: " + ex.Message); }
            return null;
        }

        public static bool Available { get { return Arabic() != null; } }

        public static string File(string text)
        {
            try
            {
                string dir = Path.Combine(Store.DataDir, "voice"), file;
                using (var sha = SHA1.Create())
                    file = Path.Combine(dir, BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "") + ".wav");
                if (System.IO.File.Exists(file)) return file;
                string name = Arabic();
                if (name == null) return null;
                Directory.CreateDirectory(dir);
                using (var s = new SpeechSynthesizer())
                {
                    s.SelectVoice(name);
                    // The audio is written under a .tmp name and moved afterwards, so a
                    // half-written file never passes the Exists check. SetOutputToNull releases
                    // the file before the move.
                    s.SetOutputToWaveFile(file + ".tmp");
                    s.Speak(text);
                    s.SetOutputToNull();
                }
                System.IO.File.Move(file + ".tmp", file);
                return file;
            }
            catch (Exception ex) { Store.Log("voice file: " + ex.Message); return null; }
        }
    }
}
