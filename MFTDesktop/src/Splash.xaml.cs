/*
 * Shows a splash window sized by the primary screen's scale factors and centred on that screen. It
 * displays the product version and offers a status line whose updates are also logged. The
 * constructor subscribes to Loaded and Closed once, and StartClose closes the window. Each handler
 * is wrapped in SPI enter/exit tracing and reports exceptions instead of throwing them.
 */
using MFTCommonLib;
using SPIWPFLib;
using LandaRia;
using System;
using System.Windows;
using System.Windows.Threading;

namespace MFTDesktop
{
    using static SPIBaseSource;

    /// <summary>
    /// Interaction logic for Splash.xaml
    /// </summary>
    public partial class Splash : Window
    {
        /// <summary>
        /// Guards against a second subscription, which would make each handler run twice.
        /// </summary>
        private bool EventsSubscribed = false;
        private const string ModuleName = "Splash";

        public Splash()
        {
            InitializeComponent();
            SubscribeToEvents();
        }
        private void SubscribeToEvents()
        {
            if (EventsSubscribed)
                return;

            EventsSubscribed = true;
            Closed += Splash_Closed;
            Loaded += Splash_Loaded;

        }

        /// <summary>
        /// Only traces entry and exit; nothing else is done on close.
        /// </summary>
        private void Splash_Closed(object sender, EventArgs e)
        {
            int Depth = 0;

            try
            {
                Depth = cSPI.SPIEnter(ModuleName + ".Splash_Closed", SPIBase.EnterExitTraceLevels.L2);
                return;

            }
            catch (Exception Exc)
            {
                SPIBaseSource.SPI_AssertErrAttach(Exc);
                return;
            }
            finally
            {
                cSPI.SPIExit(Depth);
            }
        }

        private void Splash_Loaded(object sender, RoutedEventArgs e)
        {
            int Depth = 0;
            try
            {
                Depth = cSPI.SPIEnter(ModuleName + ".Splash_Loaded", SPIBase.EnterExitTraceLevels.L2);

                double dispScale1;
                double dispScale2;
                dispScale1 = WPFScreen.PrimaryScreenXScale();
                dispScale2 = WPFScreen.PrimaryScreenYScale();
                // The size set in XAML is multiplied by the screen scales. For example, a width of
                // 400 at an X scale of 1.5 becomes 600.
                Width = Width * dispScale1;
                Height = Height * dispScale2;
                WPFScreen screen = WPFScreen.Primary;
                // Centres the window using device bounds. For example, a 1920-wide screen and a
                // 600-wide window give Left = (1920 - 600) / 2 = 660.
                this.Top = (screen.DeviceBounds.Height - this.Height) / 2;
                this.Left = (screen.DeviceBounds.Width - this.Width) / 2;

                lblVersion.Text = "Version " + SPIBaseSource.SPI_ProductVersion();
                return;
            }
            catch (Exception Exc)
            {
                SPIBaseSource.SPI_AssertErrAttach(Exc);
                return;
            }
            finally
            {
                cSPI.SPIExit(Depth);
            }
        }

        /// <summary>
        /// Closing raises Closed and so runs Splash_Closed. Any exception is reported and
        /// swallowed.
        /// </summary>
        internal void StartClose()
        {
            int Depth = 0;
            try
            {
                Depth = cSPI.SPIEnter(ModuleName + ".StartClose", SPIBase.EnterExitTraceLevels.L2);
                Close();
                return;

            }
            catch (Exception Exc)
            {
                SPIBaseSource.SPI_AssertErrAttach(Exc);
                return;
            }
            finally
            {
                cSPI.SPIExit(Depth);
            }
        }

        public string LoadStatus
        {
            get
            {
                return lblLoadStatus.Text;
            }
            set
            {
                // Each status text is shown at once and written to the SPI log only while that log
                // is active.
                lblLoadStatus.Text = value;
                if (cSPI.cSPILog.LogIsActive)
                    cSPI.cSPILog.InsertMsg("Splash.LoadStatus=" + value);
            }
        }
    }
}
