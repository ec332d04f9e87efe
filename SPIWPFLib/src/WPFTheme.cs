using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using LandaRia;
using Telerik.Windows.Controls;

namespace SPIWPFLib
{
    /// <summary>
    /// The theme of a WPF program: applies the selected theme's brushes and fonts to windows,
    /// panels and controls, shows alerts, confirmations and progress messages, and keeps the
    /// program's module settings (the selected theme among them).
    /// </summary>
    public class WPFTheme
    {
        const string ModuleName = "WPFTheme";

        /// <summary>Setting names of the last remote service chosen in a server dialog.</summary>
        public const string LastRemoteServiceNameSettings = "LastRemoteServiceName";
        public const string LastRemoteServiceDataDirSetting = "LastRemoteServiceDataDir";
        public const string LastRemoteServiceProgDirSetting = "LastRemoteServiceProgDir";
        const string ThemeSetting = "Theme";
        const string DefaultThemeName = "Office_Blue";

        private static readonly SortedDictionary<string, string> m_Themes = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Office_Black", "Office Black" }, { "Office_Blue", "Office Blue" }, { "Office_Silver", "Office Silver" },
            { "Expression_Dark", "Expression Dark" }, { "Summer", "Summer" }, { "Vista", "Vista" },
            { "Windows7", "Windows 7" }, { "Windows8", "Windows 8" }, { "Windows8Touch", "Windows 8 Touch" },
            { "Office2013", "Office 2013" }, { "VisualStudio2013", "Visual Studio 2013" }, { "Green", "Green" },
            { "Modern", "Modern" }, { "Transparent", "Transparent" }
        };

        private readonly SPIBase m_cSPI;
        private readonly Application m_App;
        private Window m_MsgWindow;

        /// <summary>The themes that can be selected, by name, with their display names.</summary>
        public static SortedDictionary<string, string> Themes => m_Themes;

        /// <summary>Name of the theme in use.</summary>
        public static string ThemeName { get; private set; } = DefaultThemeName;

        /// <summary>True when the theme in use is the default theme.</summary>
        public static bool IsDefaultTheme => string.Equals(ThemeName, DefaultThemeName, StringComparison.OrdinalIgnoreCase);

        /// <summary>The program's saved settings.</summary>
        public ModuleSettings ModuleSettings { get; }

        /// <summary>Background brush of the selected theme.</summary>
        public Brush SelectedBaseBrush { get; private set; } = SystemColors.ControlBrush;

        /// <summary>Border brush of the selected theme.</summary>
        public Brush SelectedBorderBrush { get; private set; } = SystemColors.ActiveBorderBrush;

        /// <summary>Text brush of the selected theme.</summary>
        public Brush SelectedForegroundBrush { get; private set; } = SystemColors.ControlTextBrush;

        /// <summary>
        /// Takes the theme named by SelectedTheme, else the one saved in the module settings, else the default.
        /// </summary>
        public WPFTheme(SPIBase cSPI, Application App, string SelectedTheme = "")
        {
            m_cSPI = cSPI;
            m_App = App;
            ModuleSettings = new ModuleSettings();
            string lTheme = string.IsNullOrEmpty(SelectedTheme) ? ModuleSettings.GetSetting(ThemeSetting) : SelectedTheme;
            if (!string.IsNullOrEmpty(lTheme) && m_Themes.ContainsKey(lTheme))
                ThemeName = lTheme;
            if (string.Equals(ThemeName, "Expression_Dark", StringComparison.OrdinalIgnoreCase) || string.Equals(ThemeName, "Office_Black", StringComparison.OrdinalIgnoreCase))
            {
                SelectedBaseBrush = Brushes.DimGray;
                SelectedBorderBrush = Brushes.Black;
                SelectedForegroundBrush = Brushes.White;
            }
        }

        /// <summary>Saves the theme the next start of the program uses; an empty name returns to the default.</summary>
        public void SaveThemeChange(string NewTheme)
        {
            ModuleSettings.SaveSetting(ThemeSetting, NewTheme ?? "");
        }

        /// <summary>Processes the dispatcher's pending work, so the display updates during a long task.</summary>
        public static void DoEvents()
        {
            DispatcherFrame frame = new DispatcherFrame();
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background,
                new DispatcherOperationCallback(f => { ((DispatcherFrame)f).Continue = false; return null; }), frame);
            Dispatcher.PushFrame(frame);
        }

        #region Theme setting

        /// <summary>Applies the theme's background, text brush and font to a window or user control.</summary>
        public void SetWindowToTheme(FrameworkElement Wnd)
        {
            if (Wnd is Control lCtl)
            {
                lCtl.Background = SelectedBaseBrush;
                lCtl.Foreground = SelectedForegroundBrush;
                SetFontDefault(lCtl);
            }
        }

        /// <summary>
        /// Applies the theme to a control: the brushes given (else the theme's text brush) and, when
        /// lSetFontDefault, the theme's font.
        /// </summary>
        public void SetControlToTheme(FrameworkElement Ctl, Brush lBackgroundBrush = null, Brush lBorderBrush = null,
            Thickness? lBorderThickness = null, bool lSetFontDefault = true)
        {
            SetElement(Ctl, lBackgroundBrush, lBorderBrush, lBorderThickness);
            if (Ctl is Control lCtl)
            {
                lCtl.Foreground = SelectedForegroundBrush;
                if (lSetFontDefault)
                    SetFontDefault(lCtl);
            }
        }

        /// <summary>Applies the theme to a plain WPF control or panel (not a Telerik one).</summary>
        public void SetNonRadControlToTheme(FrameworkElement Ctl)
        {
            SetControlToTheme(Ctl, SelectedBaseBrush);
        }

        /// <summary>
        /// Applies the theme to a panel: a transparent panel gets no background, a default panel or a
        /// filled one the theme's base brush, else the brush given. Unless lSkipChildren, the panel's
        /// child controls take the theme's text brush (and font when lSetFontDefault).
        /// </summary>
        public void SetPanelToTheme(FrameworkElement Pnl, Brush lBackgroundBrush = null, Brush lBorderBrush = null,
            Thickness? lBorderThickness = null, bool isTaskFolder = false, bool isDefaultPanel = false, bool isTransparent = false,
            bool lSetFontDefault = false, bool lSkipChildren = false, bool includeBorder = false, bool fillInterior = false,
            bool guiNoProcessPanel = false, bool guiNoOpacity = false)
        {
            if (Pnl == null)
                return;
            Brush lBack = isTransparent ? Brushes.Transparent
                : lBackgroundBrush ?? (isDefaultPanel || isTaskFolder || fillInterior ? SelectedBaseBrush : null);
            SetElement(Pnl, lBack, lBorderBrush ?? (includeBorder ? SelectedBorderBrush : null),
                lBorderThickness ?? (includeBorder ? new Thickness(1) : (Thickness?)null));
            if (guiNoOpacity)
                Pnl.Opacity = 1;
            if (lSkipChildren || guiNoProcessPanel)
                return;
            foreach (object lChild in LogicalTreeHelper.GetChildren(Pnl))
            {
                if (lChild is Control lCtl)
                {
                    lCtl.Foreground = SelectedForegroundBrush;
                    if (lSetFontDefault)
                        SetFontDefault(lCtl);
                }
            }
        }

        /// <summary>Applies the theme's brushes to a grid view.</summary>
        public void SetRadGridviewTheme(RadGridView Grid)
        {
            SetControlToTheme(Grid, null, SelectedBorderBrush);
        }

        /// <summary>Applies the theme's brushes to a tab control.</summary>
        public void SetRadTabTheme(RadTabControl Tabs)
        {
            SetControlToTheme(Tabs, SelectedBaseBrush, SelectedBorderBrush);
        }

        private static void SetElement(FrameworkElement Elem, Brush Back, Brush BorderBrush, Thickness? BorderThickness)
        {
            switch (Elem)
            {
                case Control c:
                    if (Back != null) c.Background = Back;
                    if (BorderBrush != null) c.BorderBrush = BorderBrush;
                    if (BorderThickness != null) c.BorderThickness = BorderThickness.Value;
                    break;
                case Border b:
                    if (Back != null) b.Background = Back;
                    if (BorderBrush != null) b.BorderBrush = BorderBrush;
                    if (BorderThickness != null) b.BorderThickness = BorderThickness.Value;
                    break;
                case Panel p:
                    if (Back != null) p.Background = Back;
                    break;
            }
        }

        private static void SetFontDefault(Control Ctl)
        {
            Ctl.FontFamily = SystemFonts.MessageFontFamily;
            Ctl.FontSize = SystemFonts.MessageFontSize;
        }

        #endregion

        #region Messages

        /// <summary>
        /// Shows a message with an OK button, owned by parent's window. With timeoutInMs the message
        /// closes itself after that time. Returns true when closed with OK.
        /// </summary>
        public bool DisplayAlert(string Msg, ContentControl parent = null, string Title = null,
            WindowStartupLocation showWindowStartupLocation = WindowStartupLocation.CenterOwner, double? Height = null,
            double width = 400, int timeoutInMs = 0)
        {
            // Called from a worker thread, the message is shown on the application's dispatcher.
            Dispatcher lDispatcher = Application.Current?.Dispatcher;
            if (lDispatcher != null && !lDispatcher.CheckAccess())
                return lDispatcher.Invoke(() => DisplayAlert(Msg, parent, Title, showWindowStartupLocation, Height, width, timeoutInMs));
            int Depth = 0;
            try
            {
                Depth = m_cSPI?.SPIEnter(ModuleName + ".DisplayAlert") ?? 0;
                return ShowMessage(Msg, parent, Title, showWindowStartupLocation, Height, width, false, true, timeoutInMs) == true;
            }
            finally
            {
                m_cSPI?.SPIExit(Depth);
            }
        }

        /// <summary>Asks a Yes/No question; defaultValue picks the default button. Returns true for Yes.</summary>
        public bool DisplayConfirm(string Msg, ContentControl parent = null, string Title = null,
            WindowStartupLocation showWindowStartupLocation = WindowStartupLocation.CenterOwner, double? Height = null,
            double width = 400, bool defaultValue = true)
        {
            // Called from a worker thread, the question is asked on the application's dispatcher.
            Dispatcher lDispatcher = Application.Current?.Dispatcher;
            if (lDispatcher != null && !lDispatcher.CheckAccess())
                return lDispatcher.Invoke(() => DisplayConfirm(Msg, parent, Title, showWindowStartupLocation, Height, width, defaultValue));
            int Depth = 0;
            try
            {
                Depth = m_cSPI?.SPIEnter(ModuleName + ".DisplayConfirm") ?? 0;
                return ShowMessage(Msg, parent, Title, showWindowStartupLocation, Height, width, true, defaultValue, 0) == true;
            }
            finally
            {
                m_cSPI?.SPIExit(Depth);
            }
        }

        /// <summary>
        /// Reports an exception (its SPIException message) with the class and item it happened in,
        /// or, with no exception, the ClassName text itself.
        /// </summary>
        public void DebugNotify(Exception Exc, ContentControl parent = null, string ClassName = "", string ItemName = "")
        {
            StringBuilder sb = new StringBuilder();
            if (Exc != null)
                sb.Append(SPIException.SPI_ExceptionMessage(Exc));
            if (!string.IsNullOrEmpty(ClassName))
                sb.Append(Exc == null ? ClassName : Environment.NewLine + ClassName);
            if (!string.IsNullOrEmpty(ItemName))
                sb.Append(" " + ItemName);
            DisplayAlert(sb.ToString(), parent);
        }

        /// <summary>Shows a progress message without buttons until ClearMsgDisplay or the next message.</summary>
        public void SetMsgDisplay(string Msg)
        {
            ClearMsgDisplay();
            m_MsgWindow = NewMessageWindow(Msg, null, null, WindowStartupLocation.CenterScreen, null, 400);
            m_MsgWindow.Show();
            DoEvents();
        }

        /// <summary>Closes the progress message of SetMsgDisplay, if one shows.</summary>
        public void ClearMsgDisplay()
        {
            m_MsgWindow?.Close();
            m_MsgWindow = null;
        }

        private bool? ShowMessage(string Msg, ContentControl parent, string Title, WindowStartupLocation Location,
            double? Height, double Width, bool YesNo, bool DefaultValue, int TimeoutInMs)
        {
            Window lWnd = NewMessageWindow(Msg, parent, Title, Location, Height, Width);
            StackPanel lButtons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            foreach (bool lValue in YesNo ? new[] { true, false } : new[] { true })
            {
                System.Windows.Controls.Button lBtn = new System.Windows.Controls.Button
                {
                    Content = YesNo ? (lValue ? "_Yes" : "_No") : "_OK",
                    MinWidth = 75, Margin = new Thickness(5),
                    IsDefault = lValue == DefaultValue, IsCancel = !lValue || !YesNo
                };
                lBtn.Click += (s, e) => { lWnd.DialogResult = lValue; };
                lButtons.Children.Add(lBtn);
            }
            ((StackPanel)lWnd.Content).Children.Add(lButtons);
            if (TimeoutInMs > 0)
            {
                DispatcherTimer lTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(TimeoutInMs) };
                lTimer.Tick += (s, e) => { lTimer.Stop(); lWnd.DialogResult = true; };
                lTimer.Start();
            }
            return lWnd.ShowDialog();
        }

        private Window NewMessageWindow(string Msg, ContentControl parent, string Title, WindowStartupLocation Location, double? Height, double Width)
        {
            Window lOwner = parent == null ? m_App?.MainWindow : parent as Window ?? Window.GetWindow(parent);
            Window lWnd = new Window
            {
                Title = Title ?? m_App?.MainWindow?.Title ?? "",
                Width = Width,
                SizeToContent = Height == null ? SizeToContent.Height : SizeToContent.Manual,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                WindowStartupLocation = lOwner == null && Location == WindowStartupLocation.CenterOwner ? WindowStartupLocation.CenterScreen : Location,
                Content = new StackPanel { Margin = new Thickness(10) }
            };
            if (Height != null)
                lWnd.Height = Height.Value;
            if (lOwner != null && lOwner.IsLoaded)
                lWnd.Owner = lOwner;
            ((StackPanel)lWnd.Content).Children.Add(new TextBlock { Text = Msg ?? "", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(5) });
            SetWindowToTheme(lWnd);
            return lWnd;
        }

        #endregion
    }
}
