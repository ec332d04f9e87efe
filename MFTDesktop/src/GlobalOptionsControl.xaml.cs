/*
 * Drives the top-level global options view: a themed Telerik tab control of PropTabItem pages plus
 * Apply, Cancel and Help commands. Apply and Cancel forward to ApplyUpdates or CancelUpdates on
 * the MFTObject bound to the Apply button. Leaving a tab is blocked while its MFTObject has
 * changes. Each accepted selection stores a help topic id that Help_Click later passes to
 * Globals.DisplayHelpTopic.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Telerik.Windows.Controls;

using SPIWPFLib;

/// <summary>
/// Interaction logic for GlobalOptionsControl.xaml
/// </summary>
namespace MFTDesktop
{
  public partial class GlobalOptionsControl : UserControl
  {
    #region Class variables
    private bool          m_ControlLoaded = false;
    private const string  ModuleName      = "GlobalOptionsControl";
    #endregion

    #region Class properties
    /// <summary>
    /// Starts null and is set only by TabControl_SelectionChanged, so pressing Help before any tab
    /// selection passes null to DisplayHelpTopic.
    /// </summary>
    private string HelpTopicId
    {
      get;
      set;
    }
    #endregion

    #region Class methods 
    private void GlobalOptionsControl_Loaded(object sender, RoutedEventArgs e)
    {
      try
      {        
        if (!m_ControlLoaded)
        {          
          Globals.g_WPFThemes.SetControlToTheme(this);
          Globals.g_WPFThemes.SetPanelToTheme(this.panelPage, null, null, null, true, true, false);
          m_ControlLoaded = true;
        }
      }
      catch (Exception E) { Globals.g_WPFThemes.DebugNotify(E, this); }
    }

    private void Help_Click(object sender, ExecutedRoutedEventArgs e)
    {
      Globals.DisplayHelpTopic(HelpTopicId);
    }

    private void Apply_Click(object sender, RoutedEventArgs e)
    {
      try
      {
        if (this.cmdApply.DataContext != null)
        {
          ((MFTObject)cmdApply.DataContext).ApplyUpdates();
        }
      }
      catch (Exception E) { Globals.g_WPFThemes.DebugNotify(E, this); }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
      try
      {
        // Cancel reads the same cmdApply DataContext as Apply, so both buttons act on one bound
        // object.
        if (this.cmdApply.DataContext != null)
        {
          ((MFTObject)cmdApply.DataContext).CancelUpdates();
        }
      }
      catch (Exception E) { Globals.g_WPFThemes.DebugNotify(E, this); }
    }

    private void TabControl_PreviewSelectionChanged(object sender, RadSelectionChangedEventArgs e)
    {
      try
      {
        // The is-check skips items that are not PropTabItem, so only property pages whose
        // MFTObject has pending changes block the switch; only the first removed item is examined.
        if (e.RemovedItems != null)
          if (e.RemovedItems.Count != 0)
            if (e.RemovedItems[0] is PropTabItem)
              if (((PropTabItem)e.RemovedItems[0]).MFTObject.HasChanges)
              {
                Globals.g_WPFThemes.DisplayAlert("There are unsaved changes which must be saved or canceled before changing tabs.");
                e.Handled = true;
              }
      }
      catch (Exception E) { Globals.g_WPFThemes.DebugNotify(E, this); }
    }
    #endregion

    #region Standard entry points
    public GlobalOptionsControl()
    {
      InitializeComponent();
      Globals.g_WPFThemes.SetRadTabTheme(this.TabControl);
      SubscribeToEvents();
    }

    private bool EventsSubscribed = false;
    private void SubscribeToEvents()
    {
      // If already subscribed then no need for further action
      if (EventsSubscribed)
        return;
      EventsSubscribed = true;

      Loaded += this.GlobalOptionsControl_Loaded;
      this.TabControl.PreviewSelectionChanged += this.TabControl_PreviewSelectionChanged;
      this.TabControl.SelectionChanged += this.TabControl_SelectionChanged;
    }
    #endregion

    private void TabControl_SelectionChanged(object sender, RadSelectionChangedEventArgs e)
    {
      try
      {
        // When no item was added, the handler returns and HelpTopicId keeps its previous value.
        if (e.AddedItems.Count == 0)
          return;
        // The main tab control contains the OLD items - intentionally
        var Test = e.AddedItems[0] as RadTabItem;
        if (Test != null)
          return;
        // An added item that is neither a RadTabItem nor a PropTabItem makes this cast throw; the
        // catch reports it and leaves HelpTopicId unchanged.
        PropTabItem newlySelectedTab = (PropTabItem)e.AddedItems[0];
        // The log message string is only built when logging is active.
        if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
          SPIBaseSource.cSPI.cSPILog.InsertMsg("Selecting new Tab: " + newlySelectedTab.TabType.ToString(), true);
        // Set the help topic for the new tab
        switch (newlySelectedTab.TabType)
        {
          // Each listed tab type maps to its own help topic id string; for example, selecting the
          // GlobalFtpOptions tab stores "1028", and any tab type not listed falls through to "1".
          case PropTabItem.UIPropertyTabs.GlobalAlertOptions:
            this.HelpTopicId = "1026";
            break;
          case PropTabItem.UIPropertyTabs.GlobalArchiveRules:
            this.HelpTopicId = "1027";
            break;
          case PropTabItem.UIPropertyTabs.GlobalFtpOptions:
            this.HelpTopicId = "1028";
            break;
          case PropTabItem.UIPropertyTabs.GlobalGeneralOptions:
            this.HelpTopicId = "1029";
            break;
          default:
            this.HelpTopicId = "1";
            break;
        }
      }
      catch (Exception E) { Globals.g_WPFThemes.DebugNotify(E, this); }
    }
  }
}
