/*
 * Handles an FTP server account panel bound to a ServerObject. The constructor subscribes the
 * Loaded handler, two button handlers and a text-box handler. The buttons open the object's
 * credential and FTP-options steps, and leaving the server-name box trims its text and copies it
 * into the access-name box when that box is empty. Every handler except Loaded brackets its work
 * with SPIEnter/SPIExit, labelled with ModuleName and the method name, and all of them pass
 * exceptions to DebugNotify.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using SPIStdEnumLib;

namespace MFTDesktop
{
    /// <summary>
    /// Interaction logic for FtpServerAccountControl.xaml
    /// </summary>
    public partial class FtpServerAccountControl : UserControl
    {
        // Indicate whether the window's layout and template controls have been created
        bool m_ControlLoaded = false;
        string ModuleName = "FtpServerAccountControl";

        bool EventsSubscribed = false;

        public FtpServerAccountControl()
        {
            InitializeComponent();
            SubscribeToEvents();
        }

        private void SubscribeToEvents()
        {
            if (EventsSubscribed == true)
                return;

            EventsSubscribed = true;
            Loaded += FtpServerAccountControl_Loaded;

            cmdCredentials.Click += cmdCredentials_Click;
            cmdUpdateProfile.Click += cmdUpdateProfile_Click;
            txtServerName.LostFocus += txtServerName_LostFocus;
        }
        private void FtpServerAccountControl_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                if (m_ControlLoaded == false)
                {
                    Globals.g_WPFThemes.SetControlToTheme(this);
                    Globals.g_WPFThemes.SetPanelToTheme(panelPage);
                    m_ControlLoaded = true;
                }
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
        }

        private void cmdCredentials_Click(object sender, RoutedEventArgs e)
        {
            int Hnd = 0;

            try
            {
                // SPIEnter runs before the null check, so an early return still passes through
                // finally and is matched by SPIExit.
                Hnd = SPIBaseSource.cSPI.SPIEnter($"{ModuleName}.{MethodBase.GetCurrentMethod().Name}");
                if (DataContext == null)
                    return;

                ((ServerObject)DataContext).SetStorageCredentials();
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(Hnd);
            }
        }

        private void cmdUpdateProfile_Click(object sender, RoutedEventArgs e)
        {
            int Hnd = 0;

            try
            {
                Hnd = SPIBaseSource.cSPI.SPIEnter($"{ModuleName}.{MethodBase.GetCurrentMethod().Name}");
                // With nothing bound the click does nothing. The cast throws if the DataContext is
                // not a ServerObject, and the catch below reports it.
                if (DataContext == null)
                    return;

                ((ServerObject)DataContext).DisplayFTPOptions();
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(Hnd);
            }
        }

        private void txtServerName_LostFocus(object sender, RoutedEventArgs e)
        {
            int Hnd = 0;

            try
            {
                Hnd = SPIBaseSource.cSPI.SPIEnter($"{ModuleName}.{MethodBase.GetCurrentMethod().Name}");
                // Trim(' ') removes spaces only, not tabs or line breaks, so "  server1  " becomes
                // "server1". The result is written back into the box.
                txtServerName.Text = (txtServerName.Text ?? string.Empty).Trim(' ');
                if ((txtServerName.Text ?? string.Empty).Length > 0)
                {
                    // Fills the access name only when it is empty, so text the user typed there is
                    // never overwritten. A server name that is empty after trimming leaves the
                    // access name unchanged.
                    if ((txtAccessName.Text ?? string.Empty).Length == 0)
                    {
                        txtAccessName.Text = txtServerName.Text;
                    }
                }
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(Hnd);
            }
        }

    }
}
