/*
 * Builds the app's WPF look and runs its start-up. `Ui` loads a XAML theme from an embedded
 * resource, optionally recoloured for day mode, then offers factory helpers that create styled
 * text, icons, buttons, switches, combos and layout grids from that theme's resources. It also
 * draws the logo as vector geometry and packs it into an .ico file. `App.Main` routes test modes
 * and then runs the normal path: load settings, load the theme, show setup if needed, then the
 * main window and a tray icon, and run until the tray's exit item calls Shutdown. `Phrase` and
 * `Describe` turn a `PrayerEvent` into alert wording.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Forms = System.Windows.Forms;

namespace Miqat {
  /// <summary>
  /// Theme is shared static state, so `LoadTheme` must run before any helper that reads it, such as
  /// `B`, `Button` or `Switch`. Otherwise `Theme[...]` throws `NullReferenceException`.
  /// </summary>
  public static class Ui {
    public static ResourceDictionary Theme;
    public static bool Day;
    public static void LoadTheme(){
      // Running this a second time does nothing, so a theme change needs `ReloadTheme`, which
      // clears Theme first.
      if(Theme!=null) return;
      Day = Store.S!=null && Store.S.Theme=="light";
      string xaml;
      using(var s=Assembly.GetExecutingAssembly().GetManifestResourceStream("theme.xaml")) using(var r=new StreamReader(s, Encoding.UTF8)) xaml=r.ReadToEnd();
      // The colours are swapped in the XAML text before parsing. For each key, the regex keeps the
      // captured `x:Key="Bg" Color="` prefix through ${1} and replaces only the hex value after
      // it, so for example Bg takes its DayColors value. Keys go into the pattern unescaped, which
      // works because every key is plain letters.
      if(Day) foreach(var kv in DayColors) xaml = Regex.Replace(xaml, "(x:Key=\""+kv.Key+"\" Color=\")#[0-9A-Fa-f]+", "${1}"+kv.Value);
      Theme = (ResourceDictionary)System.Windows.Markup.XamlReader.Parse(xaml);
      if(Application.Current!=null) Application.Current.Resources.MergedDictionaries.Add(Theme);
    }
    public static void ReloadTheme(){
      // The old dictionary is removed from the merged list first. Without that, each reload would
      // stack another dictionary on top.
      if(Theme!=null && Application.Current!=null) Application.Current.Resources.MergedDictionaries.Remove(Theme);
      Theme=null; LoadTheme();
    }
    public static Brush B(string key){ return (Brush)Theme[key]; }
    static readonly Dictionary<string,string> DayColors = new Dictionary<string,string>{
      {"Bg","#EEF2F8"},{"Card","#FFFFFF"},{"Card2","#E6ECF5"},{"Hover","#D5E0F0"},{"Line","#CBD6E6"},
      {"Text","#132238"},{"Muted","#52667F"},{"Gold","#8F5E05"},{"GoldSoft","#3DEDBE62"},{"Teal","#0A766A"},{"Danger","#D0343A"},
      {"GoldFill","#EDBE62"},{"OnGold","#1A1405"},{"Over","#12000000"},{"Ghost","#14132238"},{"Track","#B6C3D8"},{"BarTrack","#2E132238"},{"Scroll","#A6B6CF"},{"PopLine","#B7C6DC"},
    };
    /// <summary>
    /// The brush is frozen, so it cannot be changed afterwards and can be shared between threads.
    /// </summary>
    public static SolidColorBrush Hex(string hex){ var b=new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)); b.Freeze(); return b; }
    public static LinearGradientBrush Gradient(string top, string bottom){
      // The 90 degree angle runs the gradient vertically, from the top colour to the bottom
      // colour.
      var b=new LinearGradientBrush((Color)ColorConverter.ConvertFromString(top),(Color)ColorConverter.ConvertFromString(bottom),90); b.Freeze(); return b;
    }
    public static TextBlock T(string text, double size, string brush, bool bold){
      return new TextBlock{Text=text,FontSize=size,Foreground=B(brush),FontWeight=bold?FontWeights.Bold:FontWeights.Normal,VerticalAlignment=VerticalAlignment.Center,TextWrapping=TextWrapping.Wrap};
    }
    public static TextBlock T(string text, double size){ return T(text,size,"Text",false); }
    public static TextBlock Muted(string text){ var t=T(text, 12.5, "Muted", false); t.Margin=new Thickness(0,3,0,0); t.LineHeight=20; return t; }
    public static TextBlock Center(TextBlock t){ t.HorizontalAlignment=HorizontalAlignment.Center; t.TextAlignment=TextAlignment.Center; return t; }

    static readonly Dictionary<string,string> Icons = new Dictionary<string,string>{
      {"home","M3,11 L12,3.5 L21,11 M5.5,9.5 V20 H10 V14.5 H14 V20 H18.5 V9.5"},
      {"calendar","M4,6 H20 V20.5 H4 Z M4,10.5 H20 M8,3.5 V8 M16,3.5 V8 M8,14 H8.2 M12,14 H12.2 M16,14 H16.2 M8,17.3 H8.2 M12,17.3 H12.2"},
      {"gear","M12,5.5 A6.5,6.5 0 1 1 11.99,5.5 Z M12,9.3 A2.7,2.7 0 1 1 11.99,9.3 Z M12,2.5 V5.5 M12,18.5 V21.5 M2.5,12 H5.5 M18.5,12 H21.5 M5.3,5.3 L7.4,7.4 M16.6,16.6 L18.7,18.7 M5.3,18.7 L7.4,16.6 M16.6,7.4 L18.7,5.3"},
      {"close","M6,6 L18,18 M18,6 L6,18"},
      {"min","M5.5,12 H18.5"},
      {"max","M5.5,5.5 H18.5 V18.5 H5.5 Z"},
      {"restore","M5.5,9 H15 V18.5 H5.5 Z M9,9 V5.5 H18.5 V15 H15"},
      {"book","M12,6.5 C10,4.8 7,4.3 3.5,4.8 V18.5 C7,18 10,18.5 12,20.2 C14,18.5 17,18 20.5,18.5 V4.8 C17,4.3 14,4.8 12,6.5 Z M12,6.5 V20.2"},
      {"swap","M7,4 L3.5,7.5 L7,11 M3.5,7.5 H17 M17,13 L20.5,16.5 L17,20 M20.5,16.5 H7"},
      {"back","M4.5,12 H19 M13,6 L19,12 L13,18"},
      {"left","M14.5,5.5 L8,12 L14.5,18.5"},
      {"right","M9.5,5.5 L16,12 L9.5,18.5"},
      {"bell","M6,16 V10.5 A6,6 0 0 1 18,10.5 V16 L19.5,18 H4.5 Z M10,20.5 A2.2,2.2 0 0 0 14,20.5"},
      {"belloff","M6,16 V10.5 A6,6 0 0 1 18,10.5 V16 L19.5,18 H4.5 Z M10,20.5 A2.2,2.2 0 0 0 14,20.5 M3.5,3.5 L20.5,20.5"},
      {"pin","M12,21.5 C12,21.5 5,15 5,9.8 A7,7 0 0 1 19,9.8 C19,15 12,21.5 12,21.5 Z M12,7.3 A2.5,2.5 0 1 1 11.99,7.3 Z"},
      {"sun","M12,7.8 A4.2,4.2 0 1 1 11.99,7.8 Z M12,2 V4.4 M12,19.6 V22 M2,12 H4.4 M19.6,12 H22 M4.9,4.9 L6.6,6.6 M17.4,17.4 L19.1,19.1 M4.9,19.1 L6.6,17.4 M17.4,6.6 L19.1,4.9"},
      {"moon","M20,14.5 A8.5,8.5 0 1 1 9.5,4 A7,7 0 0 0 20,14.5 Z"},
      {"dawn","M2.5,18.5 H21.5 M6.5,18.5 A5.5,5.5 0 0 1 17.5,18.5 M5,12.5 L6.5,14 M19,12.5 L17.5,14 M12,8.5 V10.5"},
      {"sunrise","M2.5,18 H21.5 M7,18 A5,5 0 0 1 17,18 M12,10 V3.5 M9,6.3 L12,3.5 L15,6.3 M4.5,12 L6,13.5 M19.5,12 L18,13.5 M6,21.5 H18"},
      {"sunset","M2.5,18 H21.5 M7,18 A5,5 0 0 1 17,18 M12,3.5 V10 M9,7.2 L12,10 L15,7.2 M4.5,12 L6,13.5 M19.5,12 L18,13.5 M6,21.5 H18"},
      {"afternoon","M12,8.5 A3.5,3.5 0 1 1 11.99,8.5 Z M12,3.5 V5.5 M3.5,12 H5.5 M18.5,12 H20.5 M6,6 L7.4,7.4 M16.6,7.4 L18,6 M4,20 H20"},
      {"speaker","M3.5,9 H7.5 L13,4.5 V19.5 L7.5,15 H3.5 Z M16,9 A4.2,4.2 0 0 1 16,15 M18.5,6 A8,8 0 0 1 18.5,18"},
      {"mute","M3.5,9 H7.5 L13,4.5 V19.5 L7.5,15 H3.5 Z M16.5,9.5 L21.5,14.5 M21.5,9.5 L16.5,14.5"},
      {"clock","M12,3.5 A8.5,8.5 0 1 1 11.99,3.5 Z M12,7.5 V12 L15.5,14"},
      {"plus","M12,5 V19 M5,12 H19"},
      {"refresh","M19.5,12 A7.5,7.5 0 1 1 17.2,6.6 M18,2.8 V7.2 H13.6"},
      {"play","M8,5 L19,12 L8,19 Z"},
      {"stop","M7,7 H17 V17 H7 Z"},
      {"folder","M3,7 H9.5 L11.5,9.5 H21 V19 H3 Z"},
      {"info","M12,3.5 A8.5,8.5 0 1 1 11.99,3.5 Z M12,11 V16.5 M12,7.7 V7.9"},
      {"map","M3.5,6.5 L9,4.5 L15,6.5 L20.5,4.5 V17.5 L15,19.5 L9,17.5 L3.5,19.5 Z M9,4.5 V17.5 M15,6.5 V19.5"},
    };
    public static readonly string[] PrayerIcons = new string[]{"dawn","sunrise","sun","afternoon","sunset","moon"};

    public static FrameworkElement Icon(string name, double size, Brush brush){
      // Path data is drawn in a 24 by 24 coordinate space. An unknown name throws
      // `KeyNotFoundException` from the dictionary lookup.
      var p = new System.Windows.Shapes.Path{Data=Geometry.Parse(Icons[name]), Stroke=brush, StrokeThickness=1.8, StrokeStartLineCap=PenLineCap.Round, StrokeEndLineCap=PenLineCap.Round, StrokeLineJoin=PenLineJoin.Round};
      var c = new Canvas{Width=24,Height=24}; c.Children.Add(p);
      // The Viewbox scales the 24 unit canvas to `size`. Forcing left to right flow keeps icons
      // from being mirrored inside right-to-left layouts.
      return new Viewbox{Width=size, Height=size, Child=c, FlowDirection=FlowDirection.LeftToRight, VerticalAlignment=VerticalAlignment.Center};
    }
    public static Button Button(object content, string style, Action click){
      var b = new Button{Content=content, Style=(Style)Theme[style]};
      // A null `click` is allowed and simply leaves the button without a handler.
      if(click!=null) b.Click += delegate{click();};
      return b;
    }
    public static StackPanel IconText(string icon, string text, double size, Brush brush){
      var sp=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Center};
      var ic=Icon(icon,size+4,brush); ic.Margin=new Thickness(0,0,8,0);
      sp.Children.Add(ic);
      sp.Children.Add(new TextBlock{Text=text,FontSize=size,Foreground=brush,VerticalAlignment=VerticalAlignment.Center});
      return sp;
    }
    public static Button TextButton(string icon, string text, string style, Action click){
      // The text and icon colour follows the style. BtnPrimary uses OnGold, BtnDanger uses white,
      // and every other style uses the theme's Text brush.
      Brush fg = style=="BtnPrimary"?B("OnGold"): style=="BtnDanger"?Brushes.White: B("Text");
      return Button(IconText(icon,text,14,fg), style, click);
    }
    public static Button Round(string icon, string tip, Action click){
      var b=Button(Icon(icon,17,B("Text")),"BtnGhost",click); b.Width=36; b.Height=36; b.ToolTip=tip; return b;
    }
    public static CheckBox Switch(bool value, Action<bool> change){
      // IsChecked is set before the handlers are attached, so the starting value never calls
      // `change`. After that, each user toggle calls it with the new state.
      var c = new CheckBox{IsChecked=value, Style=(Style)Theme["Switch"], VerticalAlignment=VerticalAlignment.Center};
      c.Checked += delegate{change(true);}; c.Unchecked += delegate{change(false);};
      return c;
    }
    public class Option { public object Value; public string Label; public override string ToString(){return Label;} }
    public static Option O(object value, string label){ return new Option{Value=value,Label=label}; }
    public static ComboBox Combo(IEnumerable<Option> options, object selected, Action<object> change){
      var b = new ComboBox();
      // The starting selection is matched with `object.Equals`, so boxed numbers and strings
      // compare by value. If several options match, the last one wins; if none match, nothing is
      // selected.
      foreach(var o in options){ b.Items.Add(o); if(Equals(o.Value,selected)) b.SelectedItem=o; }
      // The handler is attached after the initial selection, so only later changes reach `change`.
      b.SelectionChanged += delegate{ var it=b.SelectedItem as Option; if(it!=null) change(it.Value); };
      return b;
    }
    public static Grid Row(UIElement start, UIElement end){
      var g=new Grid();
      g.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});
      g.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
      if(start!=null) g.Children.Add(start);
      // `start` fills the star column and `end` sits in an auto-sized column at the far end, in
      // reading direction.
      if(end!=null){ Grid.SetColumn(end,1); g.Children.Add(end); }
      return g;
    }
    public static Grid Columns(double gap, params UIElement[] items){
      var g=new Grid();
      for(int i=0;i<items.Length;i++){
        g.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});
        var el=(FrameworkElement)items[i];
        // Each gap is split between neighbours so the outer edges stay flush. With gap 12 and
        // three items the margins are (0,0,6,0), (6,0,6,0) and (6,0,0,0). Any margin an item
        // already had is overwritten, and a non-`FrameworkElement` item throws on the cast.
        el.Margin=new Thickness(i==0?0:gap/2, 0, i==items.Length-1?0:gap/2, 0);
        Grid.SetColumn(el,i); g.Children.Add(el);
      }
      return g;
    }
    public static StackPanel Stack(double gap, params UIElement[] items){
      var sp=new StackPanel();
      foreach(var it in items){
        if(it==null) continue;
        // Only items after the first get the gap, added to whatever top margin they already have.
        // Nulls are skipped before this check, so they never produce an extra gap.
        if(sp.Children.Count>0){ var f=(FrameworkElement)it; f.Margin=new Thickness(f.Margin.Left,f.Margin.Top+gap,f.Margin.Right,f.Margin.Bottom); }
        sp.Children.Add(it);
      }
      return sp;
    }
    public static Border Card(UIElement child){
      return new Border{Background=B("Card"), CornerRadius=new CornerRadius(18), Padding=new Thickness(16,14,16,14), Margin=new Thickness(0,0,0,12), Child=child};
    }
    public static Border Line(){ return new Border{Height=1, Background=B("Line"), Margin=new Thickness(0,12,0,12)}; }
    public static StackPanel Field(string label, UIElement control){
      var t=T(label,12.5,"Muted",false); t.Margin=new Thickness(2,0,0,5);
      return new StackPanel{Children={t,control}};
    }
    public static DrawingImage Logo(){
      // The logo is drawn in a 100 by 100 unit space. Layers are added in painting order, so later
      // drawings cover earlier ones.
      var grp = new DrawingGroup();
      var bg = new LinearGradientBrush(Color.FromRgb(0x12,0x2A,0x4A), Color.FromRgb(0x0E,0x6E,0x68),new Point(0,0),new Point(1,1));
      grp.Children.Add(new GeometryDrawing(bg,null,new RectangleGeometry(new Rect(0,0,100,100),24,24)));
      var gold = new LinearGradientBrush(Color.FromRgb(0xFF,0xE3,0x9C), Color.FromRgb(0xE0,0xA5,0x3E), 90);
      var arch = Geometry.Parse("M24,84 L24,47 C24,32 36,24 50,13 C64,24 76,32 76,47 L76,84");
      grp.Children.Add(new GeometryDrawing(null, new Pen(gold,6.5){StartLineCap=PenLineCap.Round,EndLineCap=PenLineCap.Round,LineJoin=PenLineJoin.Round}, arch));
      EllipseGeometry full=new EllipseGeometry(new Point(49,56),15.5,15.5), cut=new EllipseGeometry(new Point(56.5,51),13.5,13.5);
      // Subtracting the offset circle `cut` from `full` leaves a crescent-shaped region, which is
      // filled in gold.
      grp.Children.Add(new GeometryDrawing(gold, null, Geometry.Combine(full,cut,GeometryCombineMode.Exclude,null)));
      grp.Children.Add(new GeometryDrawing(Brushes.White, null, new EllipseGeometry(new Point(59,47),3.2,3.2)));
      grp.Children.Add(new GeometryDrawing(null, new Pen(gold,5){StartLineCap=PenLineCap.Round,EndLineCap=PenLineCap.Round}, Geometry.Parse("M17,85 L83,85")));
      var img=new DrawingImage(grp); img.Freeze(); return img;
    }
    public static Image LogoImage(double size){
      return new Image{Source=Logo(), Width=size, Height=size, FlowDirection=FlowDirection.LeftToRight};
    }
    public static BitmapSource Render(Visual v, int w, int h, double dpi){
      // Pixel size scales with dpi: 32 units at 96 dpi gives 32 pixels, and at 192 dpi gives 64.
      // The cast to int truncates fractional sizes.
      var r=new RenderTargetBitmap((int)(w*dpi/96),(int)(h*dpi/96),dpi,dpi,PixelFormats.Pbgra32); r.Render(v); return r;
    }
    public static byte[] Png(BitmapSource bmp){
      var e=new PngBitmapEncoder(); e.Frames.Add(BitmapFrame.Create(bmp));
      using(var ms=new MemoryStream()){ e.Save(ms); return ms.ToArray(); }
    }
    /// <summary>
    /// Builds a multi-size .ico whose entries hold PNG data, one per size. `File.Create` replaces
    /// any existing file at `path`.
    /// </summary>
    public static void MakeIcon(string path){
      int[] sizes=new int[]{16,20,24,32,40,48,64,128,256}; var imgs=new List<byte[]>(); var src=Logo();
      foreach(int s in sizes){
        var d=new DrawingVisual(); using(var dc=d.RenderOpen()) dc.DrawImage(src,new Rect(0,0,s,s));
        imgs.Add(Png(Render(d,s,s,96)));
      }
      using(var w=new BinaryWriter(File.Create(path))){
        // Writes the ICO header: reserved 0, type 1 for icon, and the image count.
        w.Write((short)0); w.Write((short)1); w.Write((short)sizes.Length);
        // The first image starts after the 6 byte header and the 16 byte entries. For nine sizes
        // that is 6 + 144 = 150.
        int offset=6+16*sizes.Length;
        for(int i=0;i<sizes.Length;i++){
          // `% 256` writes 256 as 0, which the ICO format reads as 256. Colour count and the
          // reserved byte are both 0.
          w.Write((byte)(sizes[i]%256)); w.Write((byte)(sizes[i]%256)); w.Write((byte)0); w.Write((byte)0);
          w.Write((short)1); w.Write((short)32); w.Write(imgs[i].Length); w.Write(offset); offset+=imgs[i].Length;
        }
        // Images are written in the same order as their directory entries, which is what makes the
        // running offsets correct.
        foreach(var b in imgs) w.Write(b);
      }
    }
  }
}

namespace Miqat {
  public static class App {
    [STAThread]
    public static int Main(string[] args){
      // `WebLibs.Hook` runs before anything else, including the test modes.
      WebLibs.Hook();
      // اختبارات المؤلف الذاتية على ويندوز (Tests في Miqat.cs)، ولا تحتاج إلى الإعدادات المحفوظة
      string mode = args.Length>=2 ? args[0] : "";
      // A mode needs at least two arguments. args[2] is optional and "-" means none; the online
      // flag is set only when args[3] is exactly "online".
      if(mode=="--selftest") return Tests.Run(args[1], args.Length>2 && args[2]!="-" ? args[2] : null, args.Length>3 && args[3]=="online");
      if(mode=="--update") return Tests.Update(args[1]);
      if(mode=="--shots"){
        // The screenshot mode needs an Application, the theme and the speaker dispatcher, but it
        // skips `Store.Load`.
        var shots = new Application{ShutdownMode=ShutdownMode.OnExplicitShutdown};
        Ui.LoadTheme();
        Speaker.Ui = shots.Dispatcher;
        return Tests.Shots(args[1]);
      }
      // Settings are loaded before `Store.S` is read on the next line and by `LoadTheme`, which
      // checks the saved theme choice.
      Store.Load();
      Updater.Enabled = Store.S.AutoUpdate;
      // Explicit shutdown keeps the process alive after windows close. It ends only through
      // `app.Shutdown` from the tray menu.
      var app = new Application{ShutdownMode=ShutdownMode.OnExplicitShutdown};
      Ui.LoadTheme();
      Speaker.Ui = app.Dispatcher;
      // أول تشغيل: بلا موقع مختار لا يبدأ البرنامج
      if(Store.S.LocSource=="" && new SetupWindow().ShowDialog()!=true) return 0;
      var w = new MainWindow();

      string ico = System.IO.Path.Combine(Store.DataDir, "miqat.ico");
      Directory.CreateDirectory(Store.DataDir);
      // The icon file is regenerated on every start into the data directory, which is created
      // first in case it does not exist yet.
      Ui.MakeIcon(ico);
      var tray = new Forms.NotifyIcon{Icon=new System.Drawing.Icon(ico, Forms.SystemInformation.SmallIconSize), Text="ميقات", Visible=true};
      // Restores a minimized window as well as showing and activating it, so both the menu item
      // and a double-click bring the window forward.
      Action open = delegate{ w.Show(); if(w.WindowState==WindowState.Minimized) w.WindowState=WindowState.Normal; w.Activate(); };
      var menu = new Forms.ContextMenuStrip{RightToLeft=Forms.RightToLeft.Yes};
      menu.Items.Add("فتح ميقات", null, delegate{ open(); });
      // Sets `w.ReallyClose` before closing the window, then stops the dispatcher loop so
      // `app.Run` returns.
      menu.Items.Add("خروج", null, delegate{ w.ReallyClose=true; w.Close(); app.Shutdown(); });
      tray.ContextMenuStrip = menu;
      tray.DoubleClick += delegate{ open(); };

      w.Show();
      Updater.CheckInBackground();
      // جدول رسمي جديد وصل في الخلفية
      OfficialOnline.Updated += delegate{ w.Dispatcher.BeginInvoke((Action)delegate{ Schedule.Reset(); w.Restyle(); }); };
      app.Run();
      // Disposing the tray icon after the loop ends takes it off the notification area.
      tray.Dispose();
      return 0;
    }

    // العبارة التي تُنطق وتُعرض مع التنبيه
    public static string Phrase(PrayerEvent ev){
      string name = Text.PrayerName(ev.Prayer, ev.LocalDate);
      // Prayer index 1 gets its own shorter wording, which never mentions the adhan or the prayer.
      // Every other prayer is worded by event kind: Pre, then Iqama, then any other kind as the
      // time having arrived.
      if(ev.Prayer==1) return ev.Kind==EventKind.Pre ? "اقترب وقت "+name : "حان وقت "+name;
      if(ev.Kind==EventKind.Pre) return "اقترب وقت أذان صلاة "+name;
      if(ev.Kind==EventKind.Iqama) return "اقتربت إقامة صلاة "+name;
      return "حان وقت صلاة "+name;
    }

    // ما تعرضه نافذة التنبيه؛ sound حين يُؤذَّن فيظهر زر إيقاف الصوت
    public static AlertText Describe(PrayerEvent ev, bool sound){
      string name = Text.PrayerName(ev.Prayer, ev.LocalDate), title;
      // The title follows the same branching as `Phrase`: index 1 first, then Pre, then Iqama, and
      // any other kind falls through to the adhan title.
      if(ev.Prayer==1) title = ev.Kind==EventKind.Pre ? "قبل "+name : name;
      else if(ev.Kind==EventKind.Pre) title = "قبل أذان "+name;
      else if(ev.Kind==EventKind.Iqama) title = "الإقامة لصلاة "+name;
      else title = "أذان "+name;
      return new AlertText{Prayer=ev.Prayer, Title=title, Phrase=Phrase(ev), Time=Text.Time(ev.PrayerUtc), Sound=sound};
    }
  }

  // محتوى نافذة التنبيه: الصلاة (لأيقونتها)، والعنوان، والعبارة، ووقت الصلاة، وهل يُسمع الأذان
  public class AlertText {
    public int Prayer;
    public string Title, Phrase, Time;
    public bool Sound;
  }
}
