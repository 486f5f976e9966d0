/*
 * Builds the four alert settings pages (all alerts, before adhan, adhan, iqama) as WPF elements
 * from Store.S, and writes every change straight back into Store.S followed by Saved(false).
 * AlertPage picks the builder by name, and the Go/MorePage path calls it. The per-prayer pages
 * share PrayerRows and PrayerRow, with Minutes or Volume as the trailing control. The adhan page
 * also ties its preview buttons to Player.Main. The shared sounding field and the replaceable
 * previewIcons delegate let the buttons show stop or play when playback starts or ends, whether
 * the sound came from a preview or a real alert.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Miqat
{
    public partial class MainWindow
    {
        int sounding = -1;      // الصلاة التي يُسمع أذانها الآن (تجربة أو في وقتها)، لزر التشغيل في صفحة الأذان
        Action previewIcons;    // يحدّث أزرار التشغيل في صفحة الأذان المعروضة حين يبدأ الصوت أو يقف

        // صفحات التنبيهات: التنبيهات، وقبل الأذان، والأذان، والإقامة
        UIElement AlertPage(string page)
        {
            // An unknown name returns null, which lets the caller try other page builders or fall
            // back to home.
            if (page == "alerts") return AlertOptionsPage();
            if (page == "pre") return PrePage();
            if (page == "adhan") return AdhanPage();
            if (page == "iqama") return IqamaPage();
            return null;
        }

        // تشغيل التنبيهات كلها أو إيقافها، وشكل نافذتها، والصوت الذي ينطق عباراتها ومستواه
        UIElement AlertOptionsPage()
        {
            var all = SwitchLine("التنبيهات", "قبل الأذان، والأذان، والإقامة، لكل الصلوات",
                !Store.S.AlertsOff, v => { Store.S.AlertsOff = !v; Saved(false); });
            var style = Segments(Store.S.AlertStyle, v => { Store.S.AlertStyle = (string)v; Saved(false); },
                Ui.O("window", "نافذة في وسط الشاشة"), Ui.O("popup", "نافذة صغيرة في الزاوية"));

            // Voice options are the online voices first, then the Windows voice and the no-voice
            // entry. The combo preselects Speaker.Effective of the stored value, not the raw
            // stored string.
            var voices = new List<Ui.Option>();
            foreach (var v in OnlineVoice.All) voices.Add(Ui.O(v.Id, v.Name));
            voices.Add(Ui.O("windows", "صوت ويندوز"));
            voices.Add(Ui.O("none", "بلا صوت"));
            var voice = Ui.Combo(voices, Speaker.Effective(Store.S.NotifyVoice), v => { Store.S.NotifyVoice = (string)v; Saved(false); });
            // The test speaks a fixed sample phrase through the currently stored voice setting, so
            // it reflects the latest combo choice without rebuilding the page.
            var test = Ui.TextButton("play", "تجربة", "Btn", delegate { Speaker.Say(Store.S.NotifyVoice, "اقترب وقت أذان صلاة العصر"); });
            test.Margin = new Thickness(8, 0, 0, 0);
            var speech = Ui.Stack(0, Ui.Field("الصوت الذي ينطق التنبيهات", Ui.Row(voice, test)),
                Ui.Muted("الأصوات بالأسماء من متصفح إيدج وتحتاج إلى الإنترنت، وإن تعذّرت نُطق التنبيه بصوت ويندوز"));

            return Sub("التنبيهات",
                Ui.Card(all),
                Ui.Card(Ui.Stack(14, Ui.Field("شكل نافذة التنبيه", style), speech,
                    Ui.Field("مستوى صوت التنبيهات", Volume(Store.S.NotifyVolume, v => Store.S.NotifyVolume = v)))));
        }

        UIElement PrePage()
        {
            return Sub("قبل الأذان",
                Ui.Muted("نغمة وعبارة منطوقة قبل دخول الوقت بالدقائق المختارة"),
                PrayerRows(true, i =>
                {
                    var p = Store.S.Prayers[i];
                    // Each row's closures capture its own prayer object p, so toggles and minute
                    // buttons write to that prayer's settings only.
                    return PrayerRow(i, p.PreOn, v => p.PreOn = v, Minutes(p.PreMin, m => p.PreMin = m));
                }));
        }

        // أذان كل صلاة وصوته، مع زر لتجربته؛ ومجلد أصوات المستخدم، ومستوى صوت الأذان
        UIElement AdhanPage()
        {
            // يُشترك في تغيّر المشغّل مرة واحدة، وكل بناء للصفحة يضع أزراره
            if (previewIcons == null) Player.Main.Changed += delegate { previewIcons(); };
            // The Changed handler reads this field each time it fires. Replacing it with an empty
            // delegate on every build drops the icon updaters of earlier builds, whose buttons are
            // no longer shown. The rows below then add their own updaters.
            previewIcons = delegate { };
            var files = Sounds.List(Store.S.SoundFolder);

            var rows = PrayerRows(true, i =>
            {
                var p = Store.S.Prayers[i];
                // الشروق لا أذان له: تنبيهه نغمة وعبارة
                if (i == 1) return PrayerRow(i, p.AdhanOn, v => p.AdhanOn = v, Ui.T("نغمة وعبارة منطوقة", 13, "Muted", false));

                // The combo is preselected with this effective value. A click on play passes the
                // stored p.Sound instead, and PlayAdhan receives the prayer index as well.
                string sound = Sounds.Effective(p.Sound, i);
                var options = new List<Ui.Option>();
                foreach (var r in Recording.All) options.Add(Ui.O(r.Id, r.Name));
                options.Add(Ui.O("tone", "نغمة"));
                var list = new List<string>(files);
                // ملف اختير من مجلد سابق يبقى ظاهراً
                if (sound != "tone" && Recording.Get(sound) == null && !list.Contains(sound)) list.Add(sound);
                // File entries show only the file name, while the full path is the option value
                // saved into p.Sound.
                foreach (var f in list) options.Add(Ui.O(f, Path.GetFileName(f)));
                var choice = Ui.Combo(options, sound, v => { p.Sound = (string)v; Saved(false); });
                choice.Width = 220;

                Button play = null;
                play = Ui.Round("play", "تجربة", delegate
                {
                    // A click stops playback only when this row's prayer is the one sounding.
                    // Otherwise it starts this prayer's adhan and replaces whatever was sounding.
                    // For example, with Dhuhr playing, a click on Asr's button switches to Asr.
                    if (Player.Main.Playing && sounding == i) Player.Main.Stop();
                    else
                    {
                        sounding = i;
                        Player.Main.PlayAdhan(Store.S.AdhanVolume, p.Sound, i);
                    }
                });
                Action icon = delegate
                {
                    // The state is derived from Player.Main.Playing together with sounding. If
                    // another prayer is sounding, this button still shows play.
                    bool on = Player.Main.Playing && sounding == i;
                    play.Content = Ui.Icon(on ? "stop" : "play", 17, Ui.B("Text"));
                    play.ToolTip = on ? "إيقاف" : "تجربة";
                };
                // It runs once now for the initial icon. It is then chained into previewIcons so
                // every later player change refreshes it.
                icon();
                previewIcons += icon;
                play.Margin = new Thickness(6, 0, 0, 0);
                return PrayerRow(i, p.AdhanOn, v => p.AdhanOn = v, new StackPanel { Orientation = Orientation.Horizontal, Children = { choice, play } });
            });

            // An empty SoundFolder shows a placeholder text instead of a blank path.
            var folder = Ui.T(Store.S.SoundFolder == "" ? "لم يُختر مجلد" : Store.S.SoundFolder, 14, "Text", false);
            // مسار ويندوز يُقرأ من اليسار إلى اليمين، ويبقى في بداية السطر
            folder.FlowDirection = FlowDirection.LeftToRight;
            folder.TextAlignment = TextAlignment.Right;
            var choose = Ui.TextButton("folder", "اختيار", "Btn", delegate
            {
                string dir = FolderDialog.Pick(this, "اختر مجلد الأصوات", Store.S.SoundFolder);
                // A null result means the dialog was dismissed, and the stored folder is left
                // unchanged.
                if (dir == null) return;
                Store.S.SoundFolder = dir;
                Saved(false);
            });
            choose.Margin = new Thickness(8, 0, 0, 0);

            return Sub("الأذان",
                rows,
                Ui.Card(Ui.Stack(14,
                    Ui.Stack(0, Ui.Field("مجلد الأصوات", Ui.Row(folder, choose)), Ui.Muted("ملفات الصوت في هذا المجلد تظهر مع أصوات الأذان")),
                    Ui.Field("مستوى صوت الأذان", Volume(Store.S.AdhanVolume, v => Store.S.AdhanVolume = v)))));
        }

        UIElement IqamaPage()
        {
            return Sub("الإقامة",
                Ui.Muted("نغمة وعبارة منطوقة بعد الأذان بالدقائق المختارة، قبل إقامة الصلاة"),
                PrayerRows(false, i =>
                {
                    var p = Store.S.Prayers[i];
                    return PrayerRow(i, p.IqamaOn, v => p.IqamaOn = v, Minutes(p.IqamaMin, m => p.IqamaMin = m));
                }));
        }

        // بطاقة بسطر لكل صلاة، والشروق معها إن كان له هذا التنبيه
        static UIElement PrayerRows(bool sunrise, Func<int, UIElement> row)
        {
            var list = new StackPanel();
            // Indices 0 to 5 are the six daily times, and index 1 is sunrise, which is skipped
            // when sunrise is false. Separators go only between rows. With sunrise excluded, the
            // rows are 0, 2, 3, 4, 5, so four lines are added.
            for (int i = 0; i < 6; i++)
            {
                if (i == 1 && !sunrise) continue;
                if (list.Children.Count > 0) list.Children.Add(Ui.Line());
                list.Children.Add(row(i));
            }
            return Ui.Card(list);
        }

        // سطر صلاة: مفتاح تنبيهها باسمها وأيقونتها، وفي الطرف الآخر ما يخصها
        UIElement PrayerRow(int prayer, bool on, Action<bool> set, UIElement end)
        {
            // Every toggle first writes through the caller's setter, then calls Saved(false), so
            // callers only supply the field assignment.
            var toggle = Ui.Switch(on, v => { set(v); Saved(false); });
            toggle.Content = Ui.IconText(Ui.PrayerIcons[prayer], Text.Names[prayer], 15, Ui.B("Text"));
            toggle.HorizontalAlignment = HorizontalAlignment.Left;
            return Ui.Row(toggle, end);
        }

        // دقائق من ١ إلى ٦٠ بزرّي − و+
        UIElement Minutes(int value, Action<int> set)
        {
            // Both buttons compute from the value captured when the page was built. They rely on
            // the page being rebuilt before the next click to see the new value.
            var less = Ui.Round("min", "أقل", delegate { set(value - 1); Saved(false); });
            var more = Ui.Round("plus", "أكثر", delegate { set(value + 1); Saved(false); });
            // Disabling at the ends keeps the value within 1 to 60, as long as the starting value
            // is in that range.
            less.IsEnabled = value > 1;
            more.IsEnabled = value < 60;
            // The unit word follows Arabic number agreement. 1 takes the singular, 2 the dual, 3
            // to 10 the plural, and 11 and above the singular again. For example, 5 gives the
            // plural form and 15 the singular.
            var text = Ui.Center(Ui.T(Text.Num(value) + " " + (value == 1 ? "دقيقة" : value == 2 ? "دقيقتان" : value <= 10 ? "دقائق" : "دقيقة"), 14, "Text", false));
            text.Width = 86;
            return new StackPanel { Orientation = Orientation.Horizontal, Children = { less, text, more } };
        }

        // مستوى صوت من ٠ إلى ١٠٠: الرقم يتبع السحب، ويُحفظ حين يُترك المقبض (إعادة بناء الصفحة أثناء السحب تقطعه)،
        // أو فوراً بنقرة على المسار أو بلوحة المفاتيح
        UIElement Volume(int value, Action<int> set)
        {
            var number = Ui.T(Text.Num(value), 14, "Text", false);
            number.Width = 40;
            number.Margin = new Thickness(10, 0, 0, 0);
            // Snapping to ticks with frequency 1 keeps the value whole, so the int casts below
            // lose nothing.
            var slider = new Slider { Minimum = 0, Maximum = 100, Value = value, SmallChange = 1, LargeChange = 10, IsSnapToTickEnabled = true, TickFrequency = 1, VerticalAlignment = VerticalAlignment.Center };
            bool dragging = false;
            // The setter and the number label follow every change, including each step of a drag.
            // Saved(false) is called only when no drag is in progress.
            slider.ValueChanged += delegate
            {
                set((int)slider.Value);
                number.Text = Text.Num((int)slider.Value);
                if (!dragging) Saved(false);
            };
            // The handlers are registered with handledEventsToo set to true, so the thumb's drag
            // events still arrive after the slider has marked them handled.
            slider.AddHandler(Thumb.DragStartedEvent, new DragStartedEventHandler(delegate { dragging = true; }), true);
            // Ending a drag saves once with the final value that ValueChanged has already written
            // through set.
            slider.AddHandler(Thumb.DragCompletedEvent, new DragCompletedEventHandler(delegate { dragging = false; Saved(false); }), true);
            return Ui.Row(slider, number);
        }
    }
}
