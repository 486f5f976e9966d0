/*
 * Builds the first-run dialog: a logo, welcome text and a city picker card above one Continue
 * button. Pressing the button writes the picked city into the settings, saves them, resets the
 * schedule and closes the dialog with a true result.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Miqat
{
    // أول تشغيل: الترحيب واختيار المدينة
    public class SetupWindow : Window
    {
        public FrameworkElement Surface { get; private set; }

        public SetupWindow()
        {
            Ui.LoadTheme();
            Title = "ميقات"; Icon = Ui.Logo();
            Width = 560; SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = Ui.B("Bg"); FontFamily = new FontFamily("Segoe UI");
            FlowDirection = FlowDirection.RightToLeft;

            var logo = Ui.LogoImage(76);
            logo.HorizontalAlignment = HorizontalAlignment.Center;
            var welcome = Ui.Center(Ui.T("أهلاً بك في ميقات", 24, "Text", true));
            var about = Ui.Center(Ui.Muted("يعرض ميقات أوقات الصلاة في مدينتك، وينبّهك قبل الأذان وعند دخول الوقت وقبل الإقامة. "
                + "اختر مدينتك لتبدأ، ويمكنك تغييرها لاحقاً من الإعدادات."));
            var picker = new PlacePicker();
            var go = Ui.Button("متابعة", "BtnPrimary", delegate
            {
                // Order matters: the city goes into the settings before Save writes them to disk,
                // and the schedule is reset only after both.
                Cities.Apply(picker.City);
                Store.Save();
                Schedule.Reset();
                DialogResult = true;
            });
            go.HorizontalAlignment = HorizontalAlignment.Stretch;
            go.Padding = new Thickness(16, 10, 16, 10);

            // Surface keeps the padded root element reachable from outside the window.
            Surface = new Border { Padding = new Thickness(32, 28, 32, 28), Child = Ui.Stack(12, logo, welcome, about, Ui.Card(picker), go) };
            Content = Surface;
            // Deferred to Loaded so the height chosen by SizeToContent is known when the window is
            // kept on screen.
            Loaded += delegate { ScreenFit.KeepInside(this); };
        }
    }
}
