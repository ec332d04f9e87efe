/*
 * Code-behind for editing the security items of the MFTObject bound as DataContext. A list box
 * shows the items, and each selection change binds the permissions grid to the first added item or
 * clears it on pure deselection. The add and remove buttons delegate to the MFTObject, and removal
 * uses the list's current selection. When the list loads with items but no selection, the first
 * item is selected so the grid is not left empty.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using static SPIBaseSource;
using LandaRia;
using Telerik.Windows.Controls;

namespace MFTDesktop
{
    /// <summary>
    /// Interaction logic for SecurityControl.xaml
    /// </summary>
    public partial class SecurityControl : UserControl
    {
        /// <summary>
        /// Prefix for the trace names passed to SPIEnter.
        /// </summary>
        const string ModuleName = "SecurityControl";

        bool m_ControlLoaded = false;
        bool EventsSubscribed = false;

        private void SecurityControl_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!m_ControlLoaded)
                {
                    Globals.g_WPFThemes.SetControlToTheme(this);
                    Globals.g_WPFThemes.SetPanelToTheme(panelPage);
                    m_ControlLoaded = true;
                }
            }
            catch (Exception Ex)
            {
                Globals.g_WPFThemes.DebugNotify(Ex, this);
            }
        }

        private void cmdAddSecurity_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Nothing is bound yet, so there is nothing to add to.
                if (this.DataContext == null)
                {
                    return;
                }
                // A DataContext of another type throws InvalidCastException here, which the catch
                // below reports.
                MFTObject WorkMFTObject = (MFTObject)this.DataContext;
                WorkMFTObject.AddSecurityItem();
            }
            catch (Exception Ex)
            {
                Globals.g_WPFThemes.DebugNotify(Ex, this);
            }
        }

        private void cmdRemoveSecurity_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (this.DataContext == null)
                {
                    return;
                }
                MFTObject WorkMFTObject = (MFTObject)this.DataContext;
                // Removal needs a selected item; with none, the click does nothing.
                if (lbSecurityItems.SelectedItem == null)
                {
                    return;
                }
                WorkMFTObject.DeleteSecurityObject((SecurityItem)lbSecurityItems.SelectedItem);
            }
            catch (Exception Ex)
            {
                Globals.g_WPFThemes.DebugNotify(Ex, this);
            }
        }

        public SecurityControl()
        {
            InitializeComponent();
            // Handlers are attached after InitializeComponent, when the named elements already
            // exist.
            Globals.g_WPFThemes.SetRadGridviewTheme(rgvPermissions);
            SubscribeToEvents();
        }

        private void lbSecurityItems_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                if (lbSecurityItems != null)
                {
                    // Runs only when items exist but none is selected.
                    if (lbSecurityItems.SelectedItem == null && lbSecurityItems.HasItems)
                    {
                        // Each assignment raises SelectionChanged, so the grid is bound to item 0,
                        // cleared at -1, and bound again to item 0, which leaves the first item
                        // selected and shown.
                        lbSecurityItems.SelectedIndex = 0;
                        lbSecurityItems.SelectedIndex = -1;
                        lbSecurityItems.SelectedIndex = 0;
                    }
                }
            }
            catch (Exception Ex)
            {
                Globals.g_WPFThemes.DebugNotify(Ex, this);
            }
        }

        private void lbSecurityItems_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Stays 0 if SPIEnter throws, and that value is what SPIExit then receives.
            int nPerfIndex = 0;
            try
            {
                nPerfIndex = cSPI.SPIEnter($"{ModuleName}.lbSecurityItems_SelectionChanged", SPIBase.EnterExitTraceLevels.Min);

                // An event carrying only removals clears the grid so it does not show the
                // permissions of an item that is no longer selected.
                if (e.AddedItems == null || e.AddedItems.Count == 0)
                {
                    rgvPermissions.DataContext = null;
                    return;
                }
                // If several items are added at once, only the first is shown.
                rgvPermissions.DataContext = e.AddedItems[0];
            }
            catch (Exception Ex)
            {
                Globals.g_WPFThemes.DebugNotify(Ex, this);
            }
            finally
            {
                // In finally so the exit trace pairs with SPIEnter on the early return and on
                // exceptions.
                cSPI.SPIExit(nPerfIndex);
            }
        }

        private void SubscribeToEvents()
        {
            // All five handlers are attached together, once, behind this flag.
            if (!EventsSubscribed)
            {
                EventsSubscribed = true;

                this.Loaded += new RoutedEventHandler(SecurityControl_Loaded);
                cmdAddSecurity.Click += new RoutedEventHandler(cmdAddSecurity_Click);
                cmdRemoveSecurity.Click += new RoutedEventHandler(cmdRemoveSecurity_Click);
                lbSecurityItems.Loaded += new RoutedEventHandler(lbSecurityItems_Loaded);
                lbSecurityItems.SelectionChanged += new SelectionChangedEventHandler(lbSecurityItems_SelectionChanged);
            }
        }
    }
}
