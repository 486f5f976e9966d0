/*
 * A city chooser made of two linked drop-downs and a free-text search whose results appear as
 * buttons. Choosing a country refills the city list. A city selection is reported through Picked
 * unless the quiet flag is on. Select sets both lists in code with quiet on and then reports once,
 * so a search hit produces a single event.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Miqat
{
    // اختيار المدينة: الدولة ثم المدينة، أو البحث بالاسم. يبدأ على الاختيار الحالي
    public class PlacePicker : StackPanel
    {
        readonly ComboBox countries = new ComboBox(), cities = new ComboBox();
        readonly TextBox search = new TextBox();
        readonly WrapPanel found = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
        /// <summary>
        /// True while Select is filling both lists, so the city that Fill selects on the way is not
        /// reported.
        /// </summary>
        bool quiet;

        public event Action<City> Picked;

        public City City { get { var o = cities.SelectedItem as Ui.Option; return o == null ? null : (City)o.Value; } }

        public PlacePicker()
        {
            foreach (var co in Cities.All) countries.Items.Add(Ui.O(co, co.Name));
            countries.SelectionChanged += delegate { Fill(); };
            // Outside Select, changing the country alone reports that country's first city,
            // because Fill sets the index to 0 and this handler then raises.
            cities.SelectionChanged += delegate { if (!quiet) Raise(); };
            search.TextChanged += delegate { Find(); };

            var lists = Ui.Columns(12, Ui.Field("الدولة", countries), Ui.Field("المدينة", cities));
            var box = Ui.Field("أو ابحث باسم المدينة", search);
            box.Margin = new Thickness(0, 12, 0, 0);
            Children.Add(lists);
            Children.Add(box);
            Children.Add(found);

            // This Raise runs before any caller can attach a handler, so building the picker
            // reports nothing.
            Select(Cities.Get(Cities.Chosen().Id));
        }

        // مدن الدولة المختارة، وأولها مختار
        void Fill()
        {
            cities.Items.Clear();
            var o = countries.SelectedItem as Ui.Option;
            if (o == null) return;
            foreach (var c in ((Country)o.Value).Cities) cities.Items.Add(Ui.O(c, c.Name));
            cities.SelectedIndex = 0;
        }

        void Select(City city)
        {
            quiet = true;
            countries.SelectedItem = Item(countries, city.Country);
            cities.SelectedItem = Item(cities, city);
            quiet = false;
            Raise();
        }

        /// <summary>
        /// Values are compared by reference, so a country or city that is a different instance from
        /// the one stored in the list gives null.
        /// </summary>
        static Ui.Option Item(ComboBox box, object value)
        {
            foreach (Ui.Option o in box.Items)
                if (o.Value == value) return o;
            return null;
        }

        void Raise()
        {
            if (City != null && Picked != null) Picked(City);
        }

        // نتائج البحث أزرار: الضغط على إحداها يختار دولتها ومدينتها
        void Find()
        {
            found.Children.Clear();
            if (search.Text.Trim().Length == 0) return;
            var list = Cities.Search(search.Text, 8);
            if (list.Count == 0) found.Children.Add(Ui.Muted("لا توجد مدينة بهذا الاسم في القائمة."));
            foreach (var c in list)
            {
                var city = c;
                // Clearing the box afterwards fires TextChanged, which runs Find again and removes
                // the result buttons.
                var b = Ui.Button(city.Name + "، " + city.Country.Name, "Btn", delegate { Select(city); search.Text = ""; });
                b.Padding = new Thickness(12, 5, 12, 5);
                b.Margin = new Thickness(0, 6, 6, 0);
                found.Children.Add(b);
            }
        }
    }
}
