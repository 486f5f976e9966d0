using System.Windows;

namespace Miqat
{
    public partial class MainWindow
    {
        // صفحات التنبيهات: التنبيهات، وقبل الأذان، والأذان، والإقامة
        UIElement AlertPage(string page)
        {
            return null;
        }
    }
}
