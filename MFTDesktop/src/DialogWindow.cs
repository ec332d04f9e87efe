namespace MFTDesktop
{
    using System;
    using System.Windows;
    using System.Windows.Controls;

    using SPIWPFLib;

    /// <summary>
    /// A themed dialog window with OK and Cancel buttons that hosts other content.
    /// </summary>
    public partial class DialogWindow : Window
    {
        /// <summary> Events subscribed </summary>
        private bool EventsSubscribed = false;

        /// <summary>Initializes a new instance of the <see cref="DialogWindow" /> class.</summary>
        public DialogWindow() 
        {
            // Each new dialog replaces the shared Globals.g_WPFThemes instance before the theme is
            // applied below.
            Globals.g_WPFThemes = new WPFTheme(SPIBaseSource.cSPI, System.Windows.Application.Current, string.Empty);

            InitializeComponent();
            // Applied after InitializeComponent, so the elements built from the XAML exist to be
            // themed.
            Globals.g_WPFThemes.SetWindowToTheme(this);
            // The XAML wires no handlers, so OK, Cancel, Loaded and SizeChanged respond only after
            // this call.
            SubscribeToEvents();
            }

        /// <summary>Handles the Click event of the button to cancel the window</summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void cmdCancel_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes a window shown with ShowDialog and becomes its return
            // value.
            this.DialogResult = false;
        }

        /// <summary>Handles the Click event of the OK button.</summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void cmdOk_Click(object sender, RoutedEventArgs e) 
        {
            DialogResult = true;
        }

        /// <summary>Object Loaded event</summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void DialogWindow_Loaded(object sender, RoutedEventArgs e)
        {
            Globals.g_WPFThemes.SetWindowToTheme(this);
            }

        /// <summary>
        /// Handles the SizeChanged event of the DialogWindow window.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="SizeChangedEventArgs"/> instance containing the event data.</param>
        private void DialogWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // SizeToContent lets the hosted content grow the window, so each resize is checked
            // against the screen.
            WPFScreen.FitOntoScreen(this, e);
            }

        /// <summary>Subscribes to events.</summary>
        private void SubscribeToEvents()
        {
            // Guards against attaching the handlers twice, which would run each one twice per
            // event.
            if (EventsSubscribed == true)
            {
                return;
            }

            EventsSubscribed = true;
            cmdCancel.Click += new RoutedEventHandler(cmdCancel_Click);
            cmdOk.Click += new RoutedEventHandler(cmdOk_Click);
            Loaded += new RoutedEventHandler(DialogWindow_Loaded);
            SizeChanged += new SizeChangedEventHandler(DialogWindow_SizeChanged);
        }
        }
    }
