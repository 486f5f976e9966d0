using System.Windows;
using System.Windows.Controls;

namespace Miqat
{
    public partial class MainWindow
    {
        // صفحات الإعدادات: القائمة وصفحاتها الفرعية
        UIElement SettingsPage(string page)
        {
            return null;
        }

        // صفحة فرعية: زر الرجوع إلى الإعدادات والعنوان، ثم المحتوى
        UIElement Sub(string title, params UIElement[] items)
        {
            var head = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 6) };
            var back = Ui.Round("back", "رجوع", delegate { Go("settings"); });
            head.Children.Add(back);
            var name = Ui.T(title, 22, "Text", true);
            name.Margin = new Thickness(10, 0, 0, 0);
            head.Children.Add(name);
            var all = new UIElement[items.Length + 1];
            all[0] = head; items.CopyTo(all, 1);
            return Ui.Stack(0, all);
        }

        // بعد كل تغيير: يُحفظ، وتُعاد الأوقات إن مسّها، وتُرسم الصفحة من جديد
        void Saved(bool times)
        {
            Store.Save();
            if (times) Schedule.Reset();
            Go(page);
        }
    }
}
