/*
 * Edits the general options held by a GeneralOptions object in the DataContext. The constructor
 * wires Loaded, whose handler themes the control and its page panel once. The browse button
 * handler asks GeneralOptions to pick the UI folder.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.Input;

using SPIWPFLib;
using MFTObjSecurityLib;

namespace MFTDesktop
{
  public partial class GlobalOptionsGeneralControl : UserControl
  {
    #region Class variables
    /// <summary>
    /// Prevents re-theming when WPF raises Loaded again after the control is removed from and
    /// re-added to the visual tree.
    /// </summary>
    private bool          m_ControlLoaded = false;
    #endregion

    #region Class methods 
    private void GlobalOptionsGeneralControl_Loaded(object sender, RoutedEventArgs e)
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

    private void BrowseUI_Click(object sender, RoutedEventArgs e)
    {
      try
      {
        // Without a bound GeneralOptions there is no object to update, so the click is ignored.
        if (DataContext == null)
          return;
        ((GeneralOptions)DataContext).BrowseForUIFolder();
      }
      catch (Exception E) { Globals.g_WPFThemes.DebugNotify(E, this); }
    }
    #endregion

    #region Standard entry points
    public GlobalOptionsGeneralControl()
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

      Loaded += this.GlobalOptionsGeneralControl_Loaded;
    }
    #endregion
  }
} // namespace MFTDesktop
