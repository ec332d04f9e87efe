using System.Windows;
using Forms = System.Windows.Forms;

namespace SPIWPFLib
{
    /// <summary>
    /// A display screen in WPF terms: its bounds in device pixels and work area, the primary
    /// screen's scale factors, and fitting a window onto the screen it is on.
    /// </summary>
    public class WPFScreen
    {
        private readonly Forms.Screen m_Screen;

        internal WPFScreen(Forms.Screen Screen)
        {
            m_Screen = Screen;
        }

        /// <summary>The primary screen.</summary>
        public static WPFScreen Primary => new WPFScreen(Forms.Screen.PrimaryScreen);

        /// <summary>Screen bounds in device pixels.</summary>
        public Rect DeviceBounds => new Rect(m_Screen.Bounds.X, m_Screen.Bounds.Y, m_Screen.Bounds.Width, m_Screen.Bounds.Height);

        /// <summary>Device pixels per WPF unit across the primary screen.</summary>
        public static double PrimaryScreenXScale()
        {
            return Forms.Screen.PrimaryScreen.Bounds.Width / SystemParameters.PrimaryScreenWidth;
        }

        /// <summary>Device pixels per WPF unit down the primary screen.</summary>
        public static double PrimaryScreenYScale()
        {
            return Forms.Screen.PrimaryScreen.Bounds.Height / SystemParameters.PrimaryScreenHeight;
        }

        /// <summary>
        /// Shrinks a window that is larger than the work area and moves it so that it lies wholly
        /// on it. Called on load and from SizeChanged handlers (e is then the change, unused).
        /// </summary>
        public static void FitOntoScreen(Window Wnd, SizeChangedEventArgs e = null)
        {
            if (Wnd == null || Wnd.WindowState != WindowState.Normal)
                return;
            Rect lArea = SystemParameters.WorkArea;
            if (Wnd.ActualWidth > lArea.Width)
                Wnd.Width = lArea.Width;
            if (Wnd.ActualHeight > lArea.Height)
                Wnd.Height = lArea.Height;
            double lWidth = double.IsNaN(Wnd.Width) ? Wnd.ActualWidth : Wnd.Width;
            double lHeight = double.IsNaN(Wnd.Height) ? Wnd.ActualHeight : Wnd.Height;
            if (Wnd.Left + lWidth > lArea.Right)
                Wnd.Left = lArea.Right - lWidth;
            if (Wnd.Top + lHeight > lArea.Bottom)
                Wnd.Top = lArea.Bottom - lHeight;
            if (Wnd.Left < lArea.Left)
                Wnd.Left = lArea.Left;
            if (Wnd.Top < lArea.Top)
                Wnd.Top = lArea.Top;
        }
    }

    /// <summary>Window helpers callable as extension methods.</summary>
    public static class WindowTools
    {
        /// <summary>WPFScreen.FitOntoScreen as an extension of the window.</summary>
        public static void FitOntoScreen(this Window Wnd, SizeChangedEventArgs e = null)
        {
            WPFScreen.FitOntoScreen(Wnd, e);
        }
    }
}
