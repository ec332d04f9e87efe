/*
 * Lets the user manage FTP profiles and proxy settings held by an FtpOptions object in the
 * DataContext. The constructor themes the inner FtpTabControl as a Rad tab and wires Loaded and
 * the proxy credentials button. Loaded themes the control, the tab control and three panels once.
 * The add, remove and proxy handlers forward to FtpOptions and do nothing while DataContext is
 * null.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.Input;

using SPIWPFLib;
using MFTObjSecurityLib;
using SPIStdEnum = SPIStdEnumLib.SPIEnums;

namespace MFTDesktop
{
  public partial class GlobalOptionsFtpControl : UserControl
  {
    #region Class variables
    private bool          m_ControlLoaded = false;
    #endregion

    #region Class methods 
    private void GlobalOptionsFtpControl_Loaded(object sender, RoutedEventArgs e)
    {
      try
      {        
        if (!m_ControlLoaded)
        {          
          Globals.g_WPFThemes.SetControlToTheme(this);
          // FtpTabControl is themed twice: once as a Rad tab in the constructor, and again as a
          // general control here on first load.
          Globals.g_WPFThemes.SetControlToTheme(FtpTabControl);
          // panelPage Theme is managed separately Themes are slightly different from the rest of the app color scheme
          Globals.g_WPFThemes.SetPanelToTheme(panelPage, null, null, null, true, true, false);
          Globals.g_WPFThemes.SetPanelToTheme(panelTabFTP, null, null, null, true, true, false);
          Globals.g_WPFThemes.SetPanelToTheme(panelProxy, null, null, null, true, true, false);
          m_ControlLoaded = true;
        }
      }
      catch (Exception E) { Globals.g_WPFThemes.DebugNotify(E, this); }
    }

    private void FtpProfiles_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
    }

    private void AddDefinition_Click(object sender, RoutedEventArgs e)
    {
      try
      {
        if (DataContext != null)
        {
          ((FtpOptions)DataContext).CreateWithWizard(MFTObject.WizardOptionFlags.None);
        }
      }
      catch (Exception E) { Globals.g_WPFThemes.DebugNotify(E, this); }
    }

    private void cmdProxyCredentials_Click(object sender, RoutedEventArgs e)
    {
      try
      {
        if (DataContext != null)
          ((FtpOptions)DataContext).SetProxyCredentials();
      }
      catch (Exception E) { Globals.g_WPFThemes.DebugNotify(E, this); }
    }

    private void RemoveDefinition_Click(object sender, RoutedEventArgs e)
    {
      if (DataContext != null)
        ((FtpOptions)DataContext).DeleteItem(null);
    }
    #endregion

    #region Standard entry points
    public GlobalOptionsFtpControl()
    {
      InitializeComponent();
      Globals.g_WPFThemes.SetRadTabTheme(this.FtpTabControl);
      SubscribeToEvents();
    }

    private bool EventsSubscribed = false;
    private void SubscribeToEvents()
    {
      // If already subscribed then no need for further action
      if (EventsSubscribed)
        return;
      EventsSubscribed = true;

      Loaded += this.GlobalOptionsFtpControl_Loaded;
      this.cmdProxyCredentials.Click += cmdProxyCredentials_Click;
    }
    #endregion
  }
}
