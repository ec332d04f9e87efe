/*
 * Edits the alert definitions held by an AlertOptions object in the control's DataContext. The
 * Loaded handler applies the app theme once. The add and remove handlers forward to AlertOptions.
 * The test handler applies pending edits before sending a test message for the selected
 * definition. Every handler does nothing while DataContext is null.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.Input;

using SPIWPFLib;
using SPICryptoLib;

namespace MFTDesktop
{
  public partial class GlobalOptionsAlertDefnsControl : UserControl
  {
    #region Class variables
    /// <summary>
    /// Set after the first theming pass, because WPF can raise Loaded again each time the control
    /// re-enters the visual tree; without it the theme calls would repeat.
    /// </summary>
    private bool          m_ControlLoaded = false;
    #endregion

    #region Class methods 
    private void GlobalOptionsAlertUsersControl_Loaded(object sender, RoutedEventArgs e)
    {
      try
      {        
        if (!m_ControlLoaded)
        {          
          Globals.g_WPFThemes.SetControlToTheme(this);
          // panelPage Theme is managed separately Themes are slightly different from the rest of the app color scheme
          Globals.g_WPFThemes.SetPanelToTheme(panelPage, null, null, null, true, true, false);
          m_ControlLoaded = true;
        }
      }
      catch (Exception E) { Globals.g_WPFThemes.DebugNotify(E, this); }
    }

    private void AddDefinition_Click(object sender, RoutedEventArgs e)
    {
      if (DataContext != null)
        ((AlertOptions)DataContext).CreateAlertDefn();
    }
    private void RemoveDefinition_Click(object sender, RoutedEventArgs e)
    {
      if (DataContext != null)
        ((AlertOptions)DataContext).DeleteAlertDefn();
    }
    private void cmdTestAlert_Click(object sender, RoutedEventArgs e)
    {
      try
      {
        if (DataContext == null)
          return;
        AlertOptions AO = (AlertOptions)DataContext;
        if (AO.SelectedAlertDefn == null)
          return;
        // Pending edits go through ApplyUpdates before the AlertDefnObj is built, so the test runs
        // against the applied definition; if applying throws, the catch reports it and no test
        // message is sent.
        if (AO.HasChanges)
          AO.ApplyUpdates();
        AlertDefnObj ADO = new AlertDefnObj(AO.SelectedAlertDefn, Guid.Empty, AO.Permissions, AO);
        ADO.SendTestMsg();
      }
      catch (Exception E) { Globals.g_WPFThemes.DebugNotify(E); }
    }
    #endregion

    #region Standard entry points
    public GlobalOptionsAlertDefnsControl()
    {
      InitializeComponent();
      SubscribeToEvents();
    }

    private bool EventsSubscribed = false;
    private void SubscribeToEvents()
    {
      // If already subscribed then no need for further action
      if (EventsSubscribed)
        return;
      EventsSubscribed = true;

      Loaded += this.GlobalOptionsAlertUsersControl_Loaded;
      this.cmdTestAlert.Click     += this.cmdTestAlert_Click;
    }
    #endregion
  }
}
