/*
 * Builds the tabbed window model for global options: four property tabs (General, Alerts, FTP,
 * Archive Rules), each holding its own options object. The constructor creates all four tabs and
 * selects the first visible one. Each Show…Tab flag sets its tab's visibility and, if the tab
 * being hidden is selected, moves the selection to the first visible tab. TabItems fills its list
 * on first read, in a fixed order, and SelectedTab keeps each tab's IsSelected flag in step with
 * the current selection.
 */
using MFTDbHubLib;
using LandaRia;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Windows;

namespace MFTDesktop
{
    public class GlobalOptions : INotifyPropertyChanged
    {
        private const string ModuleName = "GlobalOptions";

        /// <summary>
        /// The selected tab; it is the only tab whose IsSelected is set by this class.
        /// </summary>
        private PropTabItem m_SelectedTab;
        /// <summary>
        /// Starts empty and is filled once, on the first read of TabItems.
        /// </summary>
        private List<PropTabItem> m_TabItems = new List<PropTabItem>();

        //Tabs in the UI
        private PropTabItem m_GeneralTab;
        private PropTabItem m_AlertTab;
        private PropTabItem m_FtpTab;
        private PropTabItem m_ArchiveRuleTab;

        /// <summary>
        /// All tabs start visible, so the constructor selects the General tab.
        /// </summary>
        private bool m_ShowGeneralTab = true;
        private bool m_ShowAlertTab = true;
        private bool m_ShowFtpTab = true;
        private bool m_ShowArchiveRuleTab = true;

        public event PropertyChangedEventHandler PropertyChanged;

        public GlobalOptions()
        {
            int enterId = 0;

            try
            {
                enterId = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + MethodBase.GetCurrentMethod().Name);
                // Tabs must exist before selection, since SelectFirstVisibleTab assigns them to
                // SelectedTab.
                CreateTabItems();
                SelectFirstVisibleTab();
            }
            catch (Exception tmpException)
            {
                // Setup errors are attached through SPI and rethrown, so no partly built object is
                // returned.
                SPIBaseSource.SPI_AssertErrAttach(tmpException);
                throw;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(enterId);
            }
        }

        public bool ShowGeneralTab
        {
            get { return m_ShowGeneralTab; }
            set
            {
                // Hiding a selected tab moves the selection to the first visible tab; showing a
                // tab again leaves the current selection as it is.
                if (value != m_ShowGeneralTab)
                {
                    //Do as much as you can before property changed fires 
                    m_ShowGeneralTab = value;

                    //Set our visibility property in the tab
                    if (m_GeneralTab != null)
                    {
                        if (m_ShowGeneralTab)
                        {
                            m_GeneralTab.TabVisibiltiy = Visibility.Visible;
                        }
                        else
                        {
                            m_GeneralTab.TabVisibiltiy = Visibility.Collapsed;
                            if (m_GeneralTab.IsSelected)
                            { SelectFirstVisibleTab(); }
                        }
                    }
                }
            }
        }

        public bool ShowAlertTab
        {
            get
            {
                return m_ShowAlertTab;
            }
            set
            {
                if (m_ShowAlertTab != value)
                {
                    //Do as much as you can before property changed fires 
                    m_ShowAlertTab = value;

                    //Set our visibility property in the tab
                    if (m_AlertTab != null)
                    {
                        if (m_ShowAlertTab)
                        {
                            m_AlertTab.TabVisibiltiy = Visibility.Visible;
                        }
                        else
                        {
                            m_AlertTab.TabVisibiltiy = Visibility.Collapsed;
                            if (m_AlertTab.IsSelected)
                            { SelectFirstVisibleTab(); }
                        }
                    }
                }
            }
        }

        public bool ShowFtpTab
        {
            get
            {
                return m_ShowFtpTab;
            }
            set
            {
                if (m_ShowFtpTab != value)
                {
                    //Do as much as you can before property changed fires 
                    m_ShowFtpTab = value;

                    //Set our visibility property in the tab
                    if (m_FtpTab != null)
                    {
                        if (m_ShowFtpTab)
                        {
                            m_FtpTab.TabVisibiltiy = Visibility.Visible;
                        }
                        else
                        {
                            m_FtpTab.TabVisibiltiy = Visibility.Collapsed;
                            if (m_FtpTab.IsSelected)
                            { SelectFirstVisibleTab(); }
                        }
                    }
                }
            }
        }

        public bool ShowArchiveRuleTab
        {
            get
            {
                return m_ShowArchiveRuleTab;
            }
            set
            {
                if (m_ShowArchiveRuleTab != value)
                {
                    //Do as much as you can before property changed fires 
                    m_ShowArchiveRuleTab = value;

                    //Set our visibility property in the tab
                    if (m_ArchiveRuleTab != null)
                    {
                        if (m_ShowArchiveRuleTab)
                        {
                            m_ArchiveRuleTab.TabVisibiltiy = Visibility.Visible;
                        }
                        else
                        {
                            m_ArchiveRuleTab.TabVisibiltiy = Visibility.Collapsed;
                            if (m_ArchiveRuleTab.IsSelected)
                            { SelectFirstVisibleTab(); }
                        }
                    }
                }
            }
        }

        public PropTabItem SelectedTab
        {
            get
            {
                return m_SelectedTab;
            }
            set
            {
                if (value != m_SelectedTab)
                {
                    // The old tab is cleared before the new one is marked, so only one tab is ever
                    // flagged selected. Setting null clears the old flag and marks nothing.
                    if (m_SelectedTab != null)
                    {
                        m_SelectedTab.IsSelected = false;
                    }
                    m_SelectedTab = value;
                    if (m_SelectedTab != null)
                    {
                        m_SelectedTab.IsSelected = true;
                    }
                    if (PropertyChanged != null)
                        PropertyChanged(this, new PropertyChangedEventArgs("SelectedTab"));
                }
            }
        }

        public List<PropTabItem> TabItems
        {
            get
            {
                // Visibility is also copied from the Show flags here; later flag changes reach the
                // tabs through the setters, not through this list.
                if (m_TabItems.Count == 0)
                {
                    //General Tab
                    if (ShowGeneralTab)
                    {
                        // The tab fields must already be set by CreateTabItems, which the
                        // constructor calls before this property can be read.
                        m_GeneralTab.TabVisibiltiy = Visibility.Visible;
                    }
                    else
                    {
                        m_GeneralTab.TabVisibiltiy = Visibility.Collapsed;
                    }
                    // The list order (General, Alerts, FTP, Archive Rules) is the order the tabs
                    // are shown in.
                    m_TabItems.Add(m_GeneralTab);

                    //Alerts Tab
                    if (ShowAlertTab)
                    {
                        m_AlertTab.TabVisibiltiy = Visibility.Visible;
                    }
                    else
                    {
                        m_AlertTab.TabVisibiltiy = Visibility.Collapsed;
                    }
                    m_TabItems.Add(m_AlertTab);

                    //FTP Tab
                    if (ShowFtpTab)
                    {
                        m_FtpTab.TabVisibiltiy = Visibility.Visible;
                    }
                    else
                    {
                        m_FtpTab.TabVisibiltiy = Visibility.Collapsed;
                    }
                    m_TabItems.Add(m_FtpTab);

                    //Archive Rules Tab
                    if (ShowArchiveRuleTab)
                    {
                        m_ArchiveRuleTab.TabVisibiltiy = Visibility.Visible;
                    }
                    else
                    {
                        m_ArchiveRuleTab.TabVisibiltiy = Visibility.Collapsed;
                    }
                    m_TabItems.Add(m_ArchiveRuleTab);
                }
                
                return m_TabItems;
            }
        }

        /// <summary>
        /// Each tab gets its own new options object; for GeneralOptions, building one loads its
        /// stored values.
        /// </summary>
        private void CreateTabItems()
        {
            m_GeneralTab = new PropTabItem(PropTabItem.UIPropertyTabs.GlobalGeneralOptions);
            m_GeneralTab.MFTObject = new GeneralOptions();
            
            m_AlertTab = new PropTabItem(PropTabItem.UIPropertyTabs.GlobalAlertOptions);
            m_AlertTab.MFTObject = new AlertOptions();
            
            m_FtpTab = new PropTabItem(PropTabItem.UIPropertyTabs.GlobalFtpOptions);
            m_FtpTab.MFTObject = new FtpOptions();
            
            m_ArchiveRuleTab = new PropTabItem(PropTabItem.UIPropertyTabs.GlobalArchiveRules);
            m_ArchiveRuleTab.MFTObject = new ArchiveRuleSetObject();
        }

        private void SelectFirstVisibleTab()
        {
            // Clears the selection first, so if all four tabs are hidden SelectedTab is null.
            SelectedTab = null;
            // Checked in list order, and the first visible tab wins. Example: General hidden and
            // Alerts shown gives the Alerts tab, whatever the FTP and Archive Rules flags are.
            if (ShowGeneralTab)
            {
                SelectedTab = m_GeneralTab;
                return;
            }
            else
            {
                if (ShowAlertTab)
                {
                    SelectedTab = m_AlertTab;
                    return;
                }
                else
                {
                    if (ShowFtpTab)
                    {
                        SelectedTab = m_FtpTab;
                        return;
                    }
                    else
                    {
                        if (ShowArchiveRuleTab)
                        {
                            SelectedTab = m_ArchiveRuleTab;
                            return;
                        }
                    }
                }
            }
        }

    }
}
