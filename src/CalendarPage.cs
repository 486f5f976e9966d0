/*
 * Builds the month calendar page: a header with previous and next buttons around the Gregorian
 * month title and its Hijri months, then an eight-column grid with one row per day. The month
 * field holds the first day of the shown month. The arrows shift it and rebuild through
 * Go("calendar"), which keeps the field because the page is already the calendar. Cell places
 * every text block.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Miqat
{
    public partial class MainWindow
    {
        // شهر في جدول: لكل يوم التاريخان والأوقات الستة؛ اليوم مبرز والجمعة معلّمة
        UIElement CalendarPage()
        {
            // Here last is the final day of the shown month. For month = 1 Feb 2024, adding one
            // month gives 1 Mar, and stepping back a day gives 29 Feb.
            DateTime today = Schedule.Today, last = month.AddMonths(1).AddDays(-1);
            var prev = Ui.Round("right", "الشهر السابق", delegate { month = month.AddMonths(-1); Go("calendar"); });
            var next = Ui.Round("left", "الشهر التالي", delegate { month = month.AddMonths(1); Go("calendar"); });
            var title = Ui.Stack(2, Ui.Center(Ui.T(Text.MonthNames[month.Month - 1] + " " + Text.Num(month.Year), 22, "Text", true)),
                Ui.Center(Ui.Muted(Text.HijriMonths(month, last))));
            var head = new Grid { Margin = new Thickness(0, 4, 0, 14) };
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            head.ColumnDefinitions.Add(new ColumnDefinition());
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // The previous button keeps the default column 0. In the window's right-to-left
            // layout, column 0 sits on the right.
            Grid.SetColumn(title, 1); Grid.SetColumn(next, 2);
            head.Children.Add(prev); head.Children.Add(title); head.Children.Add(next);

            var table = new Grid();
            // The columns are the weekday and day, the Hijri date, then the six times, with the
            // first two made wider.
            foreach (double w in new[] { 1.3, 1.6, 1, 1, 1, 1, 1, 1 })
                table.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(w, GridUnitType.Star) });
            table.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // This border shares header row 0 and spans all columns, drawing the rule under the
            // headings.
            var line = new Border { BorderBrush = Ui.B("Line"), BorderThickness = new Thickness(0, 0, 0, 1) };
            Grid.SetColumnSpan(line, 8);
            table.Children.Add(line);
            Cell(table, 0, 0, "اليوم", "Muted", true);
            Cell(table, 0, 1, "التاريخ الهجري", "Muted", true);
            for (int i = 0; i < 6; i++) Cell(table, 0, 2 + i, Text.Names[i], "Muted", true);

            for (DateTime d = month; d <= last; d = d.AddDays(1))
            {
                // The grid row equals the day number because row 0 is the header and rows are
                // added in day order. Day 1 goes in row 1, day 31 in row 31.
                int row = d.Day;
                bool isToday = d == today, friday = d.DayOfWeek == DayOfWeek.Friday;
                table.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                if (isToday || friday)
                {
                    // The highlight is added before the day's cells, so it is drawn behind them.
                    // Today takes precedence over Friday when both apply.
                    var mark = new Border { Background = Ui.B(isToday ? "GoldSoft" : "Ghost"), CornerRadius = new CornerRadius(8) };
                    Grid.SetRow(mark, row); Grid.SetColumnSpan(mark, 8);
                    table.Children.Add(mark);
                }
                int hy, hm, hd;
                Cell(table, row, 0, Text.DayNames[(int)d.DayOfWeek] + " " + Text.Num(d.Day), isToday ? "Gold" : friday ? "Teal" : "Text", isToday || friday);
                // When Hijri.TryGet fails for a date, the cell is left empty.
                Cell(table, row, 1, Hijri.TryGet(d, out hy, out hm, out hd) ? Text.Num(hd) + " " + Text.HijriMonthNames[hm - 1] : "", "Muted", isToday);
                DateTime[] t = Schedule.Times(d);
                // The six times come from Schedule.Times for each date, in the same order as the
                // header columns.
                for (int i = 0; i < 6; i++) Cell(table, row, 2 + i, Text.Time(t[i]), "Text", isToday);
            }
            return Ui.Stack(0, head, Ui.Card(table));
        }

        /// <summary>
        /// Each cell is a 13-point text block with a uniform margin, placed at the given row and
        /// column.
        /// </summary>
        static void Cell(Grid table, int row, int column, string text, string brush, bool bold)
        {
            var t = Ui.T(text, 13, brush, bold);
            t.Margin = new Thickness(8, 7, 8, 7);
            Grid.SetRow(t, row); Grid.SetColumn(t, column);
            table.Children.Add(t);
        }
    }
}
