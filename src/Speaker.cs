/*
 * Speaks alert text in the chosen voice on a pool thread: a listed online voice is tried first,
 * and if that call returns false, Voice renders the text to a file that the main player plays on
 * the UI dispatcher. A shared round counter lets Stop cancel every request that started before it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Threading;

namespace Miqat
{
    // أصوات الإيدج العصبية العربية؛ Match يطابق اسم الصوت في الإيدج
    public class OnlineVoice
    {
        public string Id, Name, Lang, Match;

        public static readonly List<OnlineVoice> All = new List<OnlineVoice>
        {
            new OnlineVoice { Id = "hamed", Name = "حامد", Lang = "ar-SA", Match = "Hamed" },
            new OnlineVoice { Id = "salma", Name = "سلمى", Lang = "ar-EG", Match = "Salma" },
            new OnlineVoice { Id = "fahed", Name = "فهد", Lang = "ar-KW", Match = "Fahed" },
            new OnlineVoice { Id = "noura", Name = "نورة", Lang = "ar-KW", Match = "Noura" },
        };

        public static OnlineVoice Get(string id) { return All.Find(v => v.Id == id); }
    }

    // نطق جمل التنبيه بالصوت المختار: صوت الإيدج، وصوت ويندوز عند تعذّره
    public static class Speaker
    {
        public static Dispatcher Ui;
        // يزيد مع كل إيقاف فيُلغى ما سبقه
        static volatile int round;

        public static string Effective(string id)
        {
            // Unknown ids, including an empty one, fall back to hamed; "none" silences speech.
            return id == "windows" || id == "none" || OnlineVoice.Get(id) != null ? id : "hamed";
        }

        public static void Say(string id, string text)
        {
            id = Effective(id);
            if (id == "none") return;
            // The round at call time is captured; any later Stop makes cancelled true, which is
            // checked before the fallback and again on the UI thread just before playing.
            int mine = round;
            Func<bool> cancelled = () => round != mine;
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    var voice = OnlineVoice.Get(id);
                    if (voice != null && EdgeVoice.Say(voice, text, Store.S.NotifyVolume / 100.0, 1, cancelled)) return;
                    if (cancelled()) return;
                    string file = Voice.File(text);
                    // Without a dispatcher in Ui, the fallback is skipped silently.
                    if (file != null && Ui != null)
                        Ui.BeginInvoke(new Action(delegate { if (!cancelled()) Player.Main.Play(file, Store.S.NotifyVolume); }));
                }
                catch (Exception ex) { Store.Log("speaker: " + ex.Message); }
            });
        }

        public static void Stop()
        {
            round++;
            EdgeVoice.Cancel();
        }
    }
}
