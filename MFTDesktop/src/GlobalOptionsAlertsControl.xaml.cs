/*
 * Hosts the alert option pages in a Telerik RadTabControl. The constructor themes the tab control
 * and wires Loaded and PreviewSelectionChanged. Loaded themes the control once, and the preview
 * handler refuses to leave a tab whose AlertOptions context still has unsaved changes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;

using SPIWPFLib;

namespace MFTDesktop
{
  public partial class GlobalOptionsAlertsControl : UserControl
  {
    #region Class variables
    private bool          m_ControlLoaded = false;
    #endregion

    #region Class methods 
    private void GlobalOptionsAlertsControl_Loaded(object sender, RoutedEventArgs e)
    {
      try
      {        
        if (!m_ControlLoaded)
        {          
          Globals.g_WPFThemes.SetControlToTheme(this);
          m_ControlLoaded = true;
        }
      }
      catch (Exception E) { Globals.g_WPFThemes.DebugNotify(E, this); }
    }

    private void AlertsTabControl_PreviewSelectionChanged(object sender, RadSelectionChangedEventArgs e)
    {
      try
      {
        if (e.RemovedItems != null)
          if (e.RemovedItems.Count != 0)
          {
            // Only the first removed item, the tab being left, is checked. An item that is not a
            // RadTabItem throws InvalidCastException here, which the catch reports through
            // DebugNotify. A tab with a null DataContext lets the switch go ahead.
            RadTabItem RadTI = (RadTabItem)e.RemovedItems[0];
            if (RadTI.DataContext != null)
              if (((AlertOptions)RadTI.DataContext).HasChanges)
              {
                Globals.g_WPFThemes.DisplayAlert("There are unsaved changes which must be saved or canceled before changing tabs.");
                // Marking the preview event handled stops the selection change, so the user stays
                // on the tab with the pending edits.
                e.Handled = true;
              }
          }
      }
      catch (Exception E) { Globals.g_WPFThemes.DebugNotify(E, this); }
    }
    #endregion

    #region Standard entry points
    public GlobalOptionsAlertsControl()
    {
      InitializeComponent();
      Globals.g_WPFThemes.SetRadTabTheme(AlertsTabControl);
      SubscribeToEvents();
    }

    private bool EventsSubscribed = false;
    private void SubscribeToEvents()
    {
      // If already subscribed then no need for further action
      if (EventsSubscribed)
        return;
      EventsSubscribed = true;

      Loaded                            += this.GlobalOptionsAlertsControl_Loaded;
      this.AlertsTabControl.PreviewSelectionChanged   += this.AlertsTabControl_PreviewSelectionChanged;
    }
    #endregion
  }
}
