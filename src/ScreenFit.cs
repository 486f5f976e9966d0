/*
 * Keeps windows inside the work area of the monitor they are on, measured in WPF units instead of
 * device pixels.
 */
using System;
using System.Windows;
using System.Windows.Interop;

namespace Miqat
{
    // نوافذ تبقى داخل منطقة العمل في الشاشة التي هي عليها
    public static class ScreenFit
    {
        static Rect WorkArea(Window w)
        {
            var handle = new WindowInteropHelper(w).Handle;
            // A window with no handle yet, before it is shown, is measured against the primary
            // screen.
            var screen = handle == IntPtr.Zero ? System.Windows.Forms.Screen.PrimaryScreen : System.Windows.Forms.Screen.FromHandle(handle);
            var a = screen.WorkingArea;
            var source = PresentationSource.FromVisual(w);
            // بكسلات الشاشة إلى وحدات WPF
            System.Windows.Media.Matrix m = source != null && source.CompositionTarget != null ? source.CompositionTarget.TransformFromDevice : System.Windows.Media.Matrix.Identity;
            // At 150% scaling, a 1920×1040 working area becomes 1280×693.3. Without a presentation
            // source the identity matrix leaves pixels unchanged.
            Point topLeft = m.Transform(new Point(a.Left, a.Top)), size = m.Transform(new Point(a.Width, a.Height));
            return new Rect(topLeft.X, topLeft.Y, size.X, size.Y);
        }

        public static Size Area(Window w) { return WorkArea(w).Size; }

        public static void KeepInside(Window w)
        {
            Rect a = WorkArea(w);
            // Auto-sized windows have NaN Width and Height, so their rendered size is used.
            double width = double.IsNaN(w.Width) ? w.ActualWidth : w.Width, height = double.IsNaN(w.Height) ? w.ActualHeight : w.Height;
            // Max is applied last, so a window wider than the area lines up with the area's left
            // edge.
            w.Left = Math.Max(a.Left, Math.Min(w.Left, a.Right - width));
            w.Top = Math.Max(a.Top, Math.Min(w.Top, a.Bottom - height));
        }
    }
}
