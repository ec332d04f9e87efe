/*
 * Backs a WPF picker for Windows users and groups. It holds a tree of browse roots (the local
 * computer and a "Domains" node that fills on demand), a list of search results the user can tick,
 * and the filter mode and text that drive a search. Selecting a tree entry clears the results and
 * starts a background probe that decides whether later searches use LDAP or the WinNT provider.
 * LoadGroupsAndUser then runs the search, or a direct name add, on a thread-pool task. Background
 * work sends each change to a bound collection through the application dispatcher and reports
 * progress through BusyMessage.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Media;
using System.DirectoryServices;
using Telerik.Windows.Controls;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using System.Threading;
using System.Windows.Threading;

using System.DirectoryServices.ActiveDirectory;


namespace MFTDesktop
{
    /// <summary>
    /// Each setter raises PropertyChanged itself. Properties computed from other state get their
    /// notices elsewhere: EmptyContentMessage from the SelectedDirectoryEntryInfo setter, and
    /// SelectedUserGroupCount from DirectoryEntryInfo.IsChecked.
    /// </summary>
    public class ActiveDirectoryHelper : INotifyPropertyChanged
    {
        /// <summary>
        /// Prefix for the names passed to SPIEnter. Each traced method pairs SPIEnter with SPIExit
        /// in its finally block.
        /// </summary>
        private const string ModuleName = "ActiveDirectoryHelper";


        /// <summary>
        /// Tree roots. The constructor fills this with the local computer and the "Domains"
        /// placeholder. Later loads go into the placeholder's Children, never into this list.
        /// </summary>
        private ObservableCollection<DirectoryEntryInfo> m_DirectoryEntries = new ObservableCollection<DirectoryEntryInfo>();
        /// <summary>
        /// Empty until the FilterTypes getter first runs and fills it.
        /// </summary>
        private ObservableCollection<DirectoryEntryFilter> m_FilterTypes = new ObservableCollection<DirectoryEntryFilter>();
        /// <summary>
        /// Starts at AddEntry, matching the setter rule that no selection or the dummy node means
        /// names are added directly instead of searched.
        /// </summary>
        private DEFilterTypes m_SelectedFilterType = DEFilterTypes.AddEntry;
        /// <summary>
        /// Always holds a trimmed value because the FilterText setter trims. The search and add
        /// methods read this field directly.
        /// </summary>
        private string m_FilterText = "";
        /// <summary>
        /// Search results and directly added names. Cleared on every selection change and at the
        /// start of every directory search. IsChecked on each item marks the user's picks.
        /// </summary>
        private ObservableCollection<DirectoryEntryInfo> m_FilteredUsersAndGroups = new ObservableCollection<DirectoryEntryInfo>();
        private string m_BusyMessage = "";

        private DirectoryEntryInfo m_SelectedDirectoryEntryInfo;
        /// <summary>
        /// Written by the background probe started in the SelectedDirectoryEntryInfo setter and
        /// read by GetGroupsAndUsers to choose between LDAP and WinNT. Starts false.
        /// </summary>
        private bool m_CanUseLDAP;

        /// <summary>
        /// One row of the filter drop-down: a label paired with the mode it selects.
        /// </summary>
        public class DirectoryEntryFilter
        {
            public string DisplayText { get; set; }
            public DEFilterTypes FilterType { get; set; }

        }

        /// <summary>
        /// FilterTypes lists these in the same order. With NoFilter and non-empty text, the LDAP
        /// and WinNT searches both fall through to an exact match, while AddWellKnownAccountInfo
        /// adds no well-known account.
        /// </summary>
        public enum DEFilterTypes { NoFilter, StartsWith, ExactMatch, AddEntry}

    #region constructors

        /// <summary>
        /// Only seeds the two tree roots. Nothing is read from a directory until a node is expanded
        /// or a search runs.
        /// </summary>
        public ActiveDirectoryHelper()
        {
            LoadInitialDirectoryEntries();
        }

    #endregion constructors

    #region properties

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Uses the same null-or-dummy test as the SelectedDirectoryEntryInfo setter, so the hint
        /// text and the default filter mode change together. That setter raises the change notice
        /// for this property.
        /// </summary>
        public String EmptyContentMessage
            {
            get
                {
                String RetVal = null;

                if (m_SelectedDirectoryEntryInfo == null || m_SelectedDirectoryEntryInfo.SchemaType == DirectoryEntryInfo.DeschemaType.dummy)
                    {
                    RetVal = "To browse and select users or groups from a domain you must first expand the 'Domains' item in the tree to load the list of available domain names. " + "\r\n\r\n" +
                       "You may add users or groups without browsing by selecting 'Add Name' from the drop-down list below, typing in a domain\\name value, and then clicking 'Add Name'. ";
                    }
                else
                    {
                    RetVal = "To browse and select users or groups from a domain, select a domain in the left panel and then click the 'Find Now' button below. " + "\r\n\r\n" +
                      "You may add users or groups without browsing by selecting 'Add Name' from the drop-down list below, typing in a domain\\name value, and then clicking 'Add Name'. ";
                    }
                return RetVal;
                }
            }

        /// <summary>
        /// Counts only ticked items in the current results and is recomputed on every read.
        /// Clearing the results therefore drops the count to 0.
        /// </summary>
        public int SelectedUserGroupCount
            {
            get 
                {
                return m_FilteredUsersAndGroups.Where(fn => fn.IsChecked == true).Count();
                }
            }

        /// <summary>
        /// Raises a notice only when the value actually changes.
        /// </summary>
        public DEFilterTypes SelectedFilterType
            {
            get { return m_SelectedFilterType; }
            set
                {
                if (value != m_SelectedFilterType)
                    {
                    m_SelectedFilterType = value;
                    if (PropertyChanged != null)
                        {
                        PropertyChanged(this, new PropertyChangedEventArgs("SelectedFilterType"));
                        }
                    }
                }
            }

        /// <summary>
        /// Built on first read, then the same four items are returned. Their order matches the
        /// DEFilterTypes declaration.
        /// </summary>
        public ObservableCollection<DirectoryEntryFilter> FilterTypes
            {
            get
                {
                if (m_FilterTypes.Count == 0)
                    {
                    ActiveDirectoryHelper.DirectoryEntryFilter NewFilter = new ActiveDirectoryHelper.DirectoryEntryFilter();

                    NewFilter.DisplayText = "No filtering";
                    NewFilter.FilterType = ActiveDirectoryHelper.DEFilterTypes.NoFilter;
                    m_FilterTypes.Add(NewFilter);

                    NewFilter = new ActiveDirectoryHelper.DirectoryEntryFilter();
                    NewFilter.DisplayText = "Starts with";
                    NewFilter.FilterType = ActiveDirectoryHelper.DEFilterTypes.StartsWith;
                    m_FilterTypes.Add(NewFilter);

                    NewFilter = new ActiveDirectoryHelper.DirectoryEntryFilter();
                    NewFilter.DisplayText = "Exact match";
                    NewFilter.FilterType = ActiveDirectoryHelper.DEFilterTypes.ExactMatch;
                    m_FilterTypes.Add(NewFilter);

                    NewFilter = new ActiveDirectoryHelper.DirectoryEntryFilter();
                    NewFilter.DisplayText = "Add name";
                    NewFilter.FilterType = ActiveDirectoryHelper.DEFilterTypes.AddEntry;
                    m_FilterTypes.Add(NewFilter);
                    }
                return m_FilterTypes;
                }
            }

        /// <summary>
        /// Unlike the other setters, this raises a notice on every assignment, even an unchanged
        /// one. Background tasks set a message when work starts and set "" in their finally blocks.
        /// </summary>
        public String BusyMessage
            {
            get
                {
                return m_BusyMessage;
                }
            set
                {
                m_BusyMessage = value;
                if (PropertyChanged != null)
                    {
                    PropertyChanged(this, new PropertyChangedEventArgs("BusyMessage"));
                    }
                }
            }

        /// <summary>
        /// The value is stored trimmed, so "  bob " becomes "bob". A change that only adds or
        /// removes surrounding whitespace raises no notice. The value must not be null, because
        /// Trim is called on it.
        /// </summary>
        public String FilterText
            {
            get
                {
                return m_FilterText;
                }
            set
                {
                if (String.Compare(value.Trim(), m_FilterText) != 0)
                    {
                    m_FilterText = value.Trim();
                    if (PropertyChanged != null)
                        {
                        PropertyChanged(this, new PropertyChangedEventArgs("FilterText"));
                        }
                    }
                }
            }

        public ObservableCollection<DirectoryEntryInfo> DirectoryEntries
            {
            get { return m_DirectoryEntries; }
            }

        public ObservableCollection<DirectoryEntryInfo> FilteredUsersAndGroups
            {
            get { return m_FilteredUsersAndGroups; }
            }

        /// <summary>
        /// Builds a new list on each read. It holds every ticked result, users as well as groups,
        /// because the only test is IsChecked.
        /// </summary>
        public List<DirectoryEntryInfo> SelectedGroups
            {
            get
                {
                List<DirectoryEntryInfo> retVal = null;
                retVal = new List<DirectoryEntryInfo>();
                foreach (DirectoryEntryInfo DEI in m_FilteredUsersAndGroups.Where(fn => fn.IsChecked == true))
                    {
                    retVal.Add(DEI);
                    }
                return retVal;
                }
            }

        /// <summary>
        /// Order in the setter: choose the filter mode, store the entry, drop the old results,
        /// notify, then probe the domain in the background.
        /// </summary>
        public DirectoryEntryInfo SelectedDirectoryEntryInfo
            {
            get { return m_SelectedDirectoryEntryInfo; }
            set
                {
                if (m_SelectedDirectoryEntryInfo != value)
                    {
                    // The filter mode is set before the field changes, so SelectedFilterType's
                    // notice goes out while the old entry is still stored.
                    if ((value == null) || (value.SchemaType == DirectoryEntryInfo.DeschemaType.dummy))
                        {
                        SelectedFilterType = DEFilterTypes.AddEntry;
                        }
                    else
                        {
                        SelectedFilterType = DEFilterTypes.StartsWith;
                        }

                    m_SelectedDirectoryEntryInfo = value;
                    // Old results belong to the previous entry, so they are dropped before any
                    // notice goes out.
                    m_FilteredUsersAndGroups.Clear();
                    if (PropertyChanged != null)
                        {
                        PropertyChanged(this, new PropertyChangedEventArgs("SelectedDirectoryEntryInfo"));
                        }
                    if (PropertyChanged != null)
                        {
                        PropertyChanged(this, new PropertyChangedEventArgs("EmptyContentMessage"));
                        }

                    // Only real entries are probed. Choosing null or the dummy node leaves
                    // m_CanUseLDAP as it was.
                    if ((m_SelectedDirectoryEntryInfo != null) && (m_SelectedDirectoryEntryInfo.SchemaType != DirectoryEntryInfo.DeschemaType.dummy))
                        {
                        BusyMessage = "Changing Domains. Please wait.";
                        Action AD = () =>
                        {

                        DirectoryEntry LDAPEntry = new DirectoryEntry("LDAP://" + m_SelectedDirectoryEntryInfo.Name);
                        try
                            {
                            // Reading Name forces the DirectoryEntry to bind. An unreachable
                            // domain throws here, which sends later searches down the WinNT
                            // branch.
                            String x = LDAPEntry.Name;
                            m_CanUseLDAP = true;
                            }

                        catch (System.Exception e) //if we can't get to the domain via LDAP, we should use the WinNT Provider
                            {
                            m_CanUseLDAP = false;
                            }
                        finally
                            {
                            BusyMessage = "";
                            }
                ;
                        };
                        // The task is not awaited. A search started before the probe finishes sees
                        // m_CanUseLDAP from the previous probe, or false if no probe has finished.
                        Task.Factory.StartNew(AD);
                        }

                    }

                }
            }
    #endregion properties

    #region methods

        /// <summary>
        /// Public entry for a search or a name add. The work runs on a thread-pool task. Errors are
        /// caught inside the task, so callers get no exception.
        /// </summary>
        public void LoadGroupsAndUser()
            {
            Action GandU = () =>
                {
                try
                    {
                    // In AddEntry mode, AddGroupToList replaces this message with its own and
                    // clears it in its own finally block.
                    BusyMessage = "Loading Users and Groups";
                    GetGroupsAndUsers();
                    }
                catch (Exception f)
                    {
                    Globals.g_WPFThemes.DebugNotify(f);
                    }
                finally
                    {
                    BusyMessage = "";
                    }
            ;
            };
            Task.Factory.StartNew(GandU);
            }

        /// <summary>
        /// Only the "Domains" node has load-on-demand on, so it is the only root the tree can
        /// expand. Its Description text is shown by DisplayText as "Domains - (Expand to load
        /// domain list)".
        /// </summary>
        private void LoadInitialDirectoryEntries()
            {
            try
                {
                DirectoryEntryInfo DEI = new DirectoryEntryInfo(this);
                // AddWellKnownGroups compares the selected name against this same computer name to
                // decide when to pass an empty domain.
                DEI.Name = SPIStdBaseWLib.MachineName.LocalMachine.ComputerName;
                DEI.SchemaType = DirectoryEntryInfo.DeschemaType.computer;
                DEI.SID = "";
                DEI.Description = "Local Computer";
                DEI.IsLoadOnDemandEnabled = false;
                m_DirectoryEntries.Add(DEI);

                DEI = new DirectoryEntryInfo(this);
                DEI.Name = "Domains";
                DEI.SchemaType = DirectoryEntryInfo.DeschemaType.dummy;
                DEI.SID = "";
                DEI.Description = "Expand to load domain list";
                DEI.IsLoadOnDemandEnabled = true;
                m_DirectoryEntries.Add(DEI);

                }
            catch (Exception e)
                {
                Globals.g_WPFThemes.DebugNotify(e);
                }
            }


        /// <summary>
        /// Called when a tree node is expanded. Only the dummy "Domains" node triggers loading. Any
        /// other node has its expansion switched off and is left empty, so domain nodes never get
        /// children.
        /// </summary>
        public void LoadOnDemandDirectoryEntries(DirectoryEntryInfo ParentDirectoryEntryInfo)
            {
            int iProcReason = 0;
            try
                {
                iProcReason = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".LoadOnDemandDirectoryEntries", LandaRia.SPIBase.EnterExitTraceLevels.kinFunction);

                if (ParentDirectoryEntryInfo.SchemaType != DirectoryEntryInfo.DeschemaType.dummy)
                    {
                    ParentDirectoryEntryInfo.IsLoadOnDemandEnabled = false;
                    return;
                    }

                // Domain loading runs on the thread pool. SPIExit in the outer finally runs right
                // after the task is queued, not when loading ends.
                Action Action1 = () =>
                {
                    try
                        {
                        BusyMessage = "Loading list of known Domains";
                        LoadDomains(ParentDirectoryEntryInfo);
                        }
                    catch (Exception e)
                        {
                        Globals.g_WPFThemes.DebugNotify(e);
                        }
                    finally
                        {
                        BusyMessage = "";
                        }
                };
                Task.Factory.StartNew(Action1);

                }
            catch (Exception e)
                {
                Globals.g_WPFThemes.DebugNotify(e);
                }
            finally
                {
                SPIBaseSource.cSPI.SPIExit(iProcReason);
                }
            }

        /// <summary>
        /// Tries the forest first and falls back to WinNT enumeration only when
        /// LoadDomainsFromForest returns false.
        /// </summary>
        private void LoadDomains(DirectoryEntryInfo ParentDEI)
            {
            int iProcReason = 0;
            try
                {
                iProcReason = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".LoadDomains", LandaRia.SPIBase.EnterExitTraceLevels.kinFunction);

                // A false result comes only from an exception. Domains already added before the
                // exception stay, and the WinNT list is appended after them.
                if (!LoadDomainsFromForest(ParentDEI))
                    {
                    LoadDomainsWithNTProvider(ParentDEI);
                    }

                }
            catch (Exception e)
                {
                Globals.g_WPFThemes.DebugNotify(e);
                }
            finally
                {
                SPIBaseSource.cSPI.SPIExit(iProcReason);
                }
            }

        /// <summary>
        /// Returns true once the forest's domain collection has been walked, even if it held no
        /// domains, and false if anything throws.
        /// </summary>
        public bool LoadDomainsFromForest(DirectoryEntryInfo ParentDEI)
            {
            bool retVal = false;
            int iProcReason = 0;

            retVal = false;
            try
                {
                iProcReason = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".LoadDomainsFromForest", LandaRia.SPIBase.EnterExitTraceLevels.kinFunction);
                Forest Frst = Forest.GetCurrentForest();
                if (Frst != null)
                    {
                    DirectoryEntryInfo DomainDEI = null;
                    foreach (Domain Dmn in Frst.Domains)
                        {
                        DomainDEI = new DirectoryEntryInfo(this);
                        // Keeps only the first DNS label, upper-cased. Example: "emea.corp.local"
                        // becomes "EMEA". A name with no dot is kept with its case unchanged.
                        int idx = Dmn.Name.IndexOf(".");
                        if (idx > -1)
                            {
                            DomainDEI.Name = Dmn.Name.Substring(0, idx).ToUpperInvariant();
                            }
                        else
                            {
                            DomainDEI.Name = Dmn.Name;
                            }
                        DomainDEI.SchemaType = DirectoryEntryInfo.DeschemaType.domain;
                        DomainDEI.SID = "";
                        DomainDEI.Description = "";
                        DomainDEI.DomainName = DomainDEI.Name;
                        // Children is bound to the tree, so it is changed on the dispatcher
                        // thread. Invoke is synchronous, so the captured DomainDEI is added before
                        // the next iteration reassigns it.
                        if (Thread.CurrentThread.Equals(Application.Current.Dispatcher.Thread))
                            {
                            ParentDEI.Children.Add(DomainDEI);
                            }
                        else
                            {
                            Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal,
                            new Action(
                                    delegate ()
                                    {
                                    ParentDEI.Children.Add(DomainDEI);
                                }
                            ));
                            }
                        }
                    retVal = true;
                    }

                }
            catch (Exception e)
                {
                Globals.g_WPFThemes.DebugNotify(e);
                // Signals LoadDomains to fall back to the WinNT provider. The finally block still
                // runs SPIExit.
                return false;
                }
            finally
                {
                SPIBaseSource.cSPI.SPIExit(iProcReason);
                }

            return retVal;
            }

        /// <summary>
        /// Lists the domains and workgroups the WinNT provider can see and adds each one as a child
        /// of ParentDEI. Errors are logged, and entries added before the failure stay.
        /// </summary>
        public void LoadDomainsWithNTProvider(DirectoryEntryInfo ParentDEI)
            {
            int iProcReason = 0;
            try
                {
                iProcReason = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".LoadDomainsWithNTProvider", LandaRia.SPIBase.EnterExitTraceLevels.kinFunction);
                DirectoryEntry WinNTEntry = new DirectoryEntry("WinNT:");

                WinNTEntry.Children.SchemaFilter.Add("Domain");    //this will search for all domains and workgroups

                DirectoryEntryInfo DEI = null;

                foreach (DirectoryEntry DE in WinNTEntry.Children)
                    {
                    DEI = new DirectoryEntryInfo(this);
                    DEI.Name = DE.Name;
                    DEI.SchemaType = DirectoryEntryInfo.DeschemaType.domain;
                    DEI.SID = "";
                    DEI.Description = "";
                    DEI.IsLoadOnDemandEnabled = false;
                    DEI.DomainName = DEI.Name;
                    // Same dispatcher handling as the forest loader. Because Invoke is
                    // synchronous, the shared DEI variable is added before the next iteration
                    // reassigns it.
                    if (Thread.CurrentThread.Equals(Application.Current.Dispatcher.Thread))
                        {
                        ParentDEI.Children.Add(DEI);
                        }
                    else
                        {
                        Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal,
                        new Action(
                                delegate ()
                                {
                                ParentDEI.Children.Add(DEI);
                            }
                        ));
                        }
                    }
                }
            catch (Exception e)
                {
                Globals.g_WPFThemes.DebugNotify(e);
                }
            finally
                {
                SPIBaseSource.cSPI.SPIExit(iProcReason);
                }
            }

        /// <summary>
        /// Runs the search for the current selection and filter, or the direct add in AddEntry
        /// mode. It fills m_FilteredUsersAndGroups and then clears FilterText. Errors are passed to
        /// DebugNotify.
        /// </summary>
        private void GetGroupsAndUsers()
            {
            int iProcReason = 0;
            try
                {
                iProcReason = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".GetGrousAndUsers", LandaRia.SPIBase.EnterExitTraceLevels.kinFunction);
                // AddEntry is handled before the null-selection check, so names can be added with
                // nothing selected.
                if (SelectedFilterType == DEFilterTypes.AddEntry)
                    {
                    AddGroupToList();
                    }
                else
                    {
                    if (m_SelectedDirectoryEntryInfo == null)
                        {
                        // This early return also skips the FilterText reset at the end, so the
                        // typed text stays.
                        return;
                        }


                    SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Search text is {0}", m_FilterText), true, true);

                    // The results list is bound to the UI, so it is cleared on the dispatcher
                    // thread. It is cleared before querying so that old and new results never mix.
                    if (Thread.CurrentThread.Equals(Application.Current.Dispatcher.Thread))
                        {
                        m_FilteredUsersAndGroups.Clear();
                        }
                    else
                        {
                        Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal,
                            new Action(
                                    delegate ()
                                    {
                                    m_FilteredUsersAndGroups.Clear();
                                }
                            ));
                        }

                    // Decided by the last completed probe for the selected entry.
                    if (m_CanUseLDAP)
                        {
                        // The search is rooted at the selected domain. DirectorySearcher's default
                        // subtree scope covers the whole domain below that root.
                        DirectorySearcher Dsrchr = new DirectorySearcher(new DirectoryEntry("LDAP://" + m_SelectedDirectoryEntryInfo.Name));

                        // Worked example: with text "ab" and StartsWith, the full filter is
                        // "(&(|(objectCategory=group)(objectCategory=person))(|(cn=ab*)(samAccountName=ab*)))".
                        // With empty text it is just the category clause closed by the final ")".
                        string searchFilter = "(&(|(objectCategory=group)(objectCategory=person))";
                        if (!string.IsNullOrEmpty(m_FilterText))
                            {
                            // The text is escaped before it is spliced in, so a typed "*" matches
                            // literally. Only the "*" appended for StartsWith acts as a wildcard.
                            string SafeFilterText = EscapeLdapFilterValue(m_FilterText);
                            searchFilter += "(|(cn=" + SafeFilterText;
                            if (m_SelectedFilterType == DEFilterTypes.StartsWith)
                                {
                                searchFilter += "*)(samAccountName=" + SafeFilterText + "*))";
                                }
                            else
                                {
                                searchFilter += ")(samAccountName=" + SafeFilterText + "))";
                                }
                            }
                        searchFilter += ")";

                        Dsrchr.Filter = searchFilter;
                        var src = Dsrchr.FindAll();
                        DirectoryEntryInfo DEI = null;
                        foreach (SearchResult SR in src)
                            {
                            DirectoryEntry ADirEntry = SR.GetDirectoryEntry();

                            if (ADirEntry != null)
                                {
                                DEI = new DirectoryEntryInfo(this);


                                // The account name is preferred. If samAccountName is missing or
                                // empty, Name falls back to the "Name" property read below.
                                if (ADirEntry.Properties.Contains("samAccountName"))
                                    {
                                    DEI.Name = ADirEntry.Properties["samAccountName"].Value.ToString();
                                    }

                                DEI.SID = SIDToString(ADirEntry);
                                DEI.FullName = ADirEntry.Properties["Name"].Value.ToString();
                                if (String.IsNullOrEmpty(DEI.Name))
                                    {
                                    DEI.Name = DEI.FullName;
                                    }
                                DEI.Description = "";
                                if (ADirEntry.Properties.Contains("Description"))
                                    {
                                    DEI.Description = ADirEntry.Properties["Description"].Value.ToString();
                                    }
                                // Tags each result with the selected entry's name, so
                                // NameWithDomain turns "jdoe" into "EMEA/jdoe".
                                DEI.DomainName = m_SelectedDirectoryEntryInfo.Name;
                                if (Thread.CurrentThread.Equals(Application.Current.Dispatcher.Thread))
                                    {
                                    m_FilteredUsersAndGroups.Add(DEI);
                                    }
                                else
                                    {
                                    // Invoke blocks until the add completes, so the DEI variable,
                                    // which is reused across iterations, is read before it is
                                    // reassigned.
                                    Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal,new Action(delegate ()
                                        {
                                        m_FilteredUsersAndGroups.Add(DEI);
                                        }));
                                    }
                                }
                            }

                        // Well-known accounts are appended after the directory results. They are
                        // skipped when a result with the same name is already present.
                        AddWellKnownGroups();

                    }


                    else
                        {
                        DirectoryEntry CompEntry = new DirectoryEntry("WinNT://" + m_SelectedDirectoryEntryInfo.Name);

                        CompEntry.Children.SchemaFilter.Add("User");    //this will search for local user accounts
                        CompEntry.Children.SchemaFilter.Add("Group");    //this will search for local groups

                        foreach (DirectoryEntry DE in CompEntry.Children)
                            {
                            bool AddThisObject = false;
                            // Empty text accepts every child. StartsWith is a case-insensitive
                            // prefix test. Any other mode with text, including NoFilter, is a
                            // case-insensitive exact comparison.
                            if (!string.IsNullOrEmpty(m_FilterText))
                                {
                                if (SelectedFilterType == DEFilterTypes.StartsWith)
                                    {
                                    if (DE.Name.StartsWith(m_FilterText, StringComparison.OrdinalIgnoreCase))
                                        {
                                        AddThisObject = true;
                                        }
                                    }
                                else if (string.Compare(DE.Name, m_FilterText, true) == 0)
                                    {
                                    AddThisObject = true;
                                    }
                                }

                            else
                                {
                                AddThisObject = true;
                                }

                            if (AddThisObject)
                                {
                                DirectoryEntryInfo DEI = new DirectoryEntryInfo(this);
                                DEI.Name = DE.Name;
                                DEI.FullName = "";
                                // FullName is read only for user objects. Groups keep "".
                                if (DE.SchemaClassName == "User")
                                    {
                                    DEI.FullName = DE.Properties["FullName"].Value.ToString();
                                    }

                                DEI.SID = SIDToString(DE);
                                // Description is read directly for every accepted object, users
                                // and groups alike.
                                DEI.Description = DE.Properties["Description"].Value.ToString();
                                DEI.DomainName = m_SelectedDirectoryEntryInfo.Name;

                                if (Thread.CurrentThread.Equals(Application.Current.Dispatcher.Thread))
                                    {
                                    m_FilteredUsersAndGroups.Add(DEI);
                                    }
                                else
                                    {
                                    Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(delegate ()
                                    {
                                        m_FilteredUsersAndGroups.Add(DEI);
                                    }));
                                    }
                                }
                            }

                        AddWellKnownGroups();


                        }

                    }
            // Reached after a completed search. Going through the property trims the value and
            // notifies the bound text box.
            FilterText = "";
            }
            catch (Exception e)
                {
                Globals.g_WPFThemes.DebugNotify(e);
                }

            finally
                {
                SPIBaseSource.cSPI.SPIExit(iProcReason);
                }

            }


        /// <summary>
        /// Replaces the five characters that are special in an LDAP filter with a backslash and
        /// their two-digit hex code. All other characters pass through. Example: "a*(b" becomes
        /// "a\2a\28b".
        /// </summary>
        private static string EscapeLdapFilterValue(string Value)
            {
            StringBuilder sb = new StringBuilder();
            foreach (char ch in Value)
                {
                switch (ch)
                    {
                    case '\\':
                        sb.Append("\\5c");
                        break;
                    case '*':
                        sb.Append("\\2a");
                        break;
                    case '(':
                        sb.Append("\\28");
                        break;
                    case ')':
                        sb.Append("\\29");
                        break;
                    case '\0':
                        sb.Append("\\00");
                        break;
                    default:
                        sb.Append(ch);
                        break;
                    }
                }
            return sb.ToString();
            }


        /// <summary>
        /// Adds one typed name to the results, splitting any domain prefix from it and checking it
        /// against account lookup first. If the lookup fails, the user is asked to confirm before
        /// the name is added.
        /// </summary>
        private void AddGroupToList()
            {
            int iProcReason = 0;
            try
                {
                iProcReason = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".AddGroupToList", LandaRia.SPIBase.EnterExitTraceLevels.kinFunction);

                BusyMessage = "Adding desired name.";

                // This return is inside the try, so the finally block still clears BusyMessage.
                // FilterText is kept so the user can correct it.
                if (string.IsNullOrEmpty(FilterText))
                    {
                    Globals.g_WPFThemes.DisplayAlert("Please enter a name before clicking the Add Now button.");
                    return;
                    }


                string txt = m_FilterText;
                string DomainName = "";
                string MemberName = "";

                //try to split the domain and name from the string passed by the user, if that fails we'll set the appropriate values
                int idx = txt.IndexOf("\\");

                // A backslash is searched for first and a slash only if there is no backslash.
                // Example: "a/b\c" splits at the backslash into domain "a/b" and member "c".
                if (idx == -1)
                    {
                    idx = txt.IndexOf("/");
                    }

                if (idx != -1)
                    {
                    DomainName = txt.Substring(0, idx);
                    MemberName = txt.Substring(idx + 1);
                    }
                else
                    {
                    MemberName = txt;
                    // With no separator, the domain is the selected entry's name, or "" when
                    // nothing is selected.
                    if (m_SelectedDirectoryEntryInfo != null)
                        {
                        DomainName = m_SelectedDirectoryEntryInfo.Name;
                        }
                    }


                //try and translate the name into a SID
                bool CanAddName = false;
                // An empty member part, as in "DOM\", makes the NTAccount constructor throw. That
                // happens outside the inner try, so it goes to the outer catch: nothing is added
                // and FilterText is not cleared.
                System.Security.Principal.NTAccount NTA = new System.Security.Principal.NTAccount(DomainName, MemberName);

                try
                    {
                    // A successful Translate shows that the account resolves. An unresolved name
                    // throws and leads to the confirmation prompt below.
                    System.Security.Principal.SecurityIdentifier SID = (System.Security.Principal.SecurityIdentifier)NTA.Translate(typeof(System.Security.Principal.SecurityIdentifier));
                    CanAddName = true;
                    if (DomainName.Length == 0)
                        {      //we'll try to get the full name if the domain name wasn't provided
                        // Only when no domain was known is the text replaced by the qualified
                        // account name. Example: "jdoe" with no selection becomes "DOM\jdoe".
                        txt = SID.Translate(typeof(System.Security.Principal.NTAccount)).Value;
                        }

                    }
                catch (Exception e)
                    {
                    // The user's answer decides whether the unresolved name is added anyway.
                    CanAddName = Globals.g_WPFThemes.DisplayConfirm("The name being added does not exist. " + "\r\n" + "Would you like to add the name anyway?");
                    }

                if (CanAddName)
                    {
                    DirectoryEntryInfo DEI = new DirectoryEntryInfo(this);
                    // Name holds the text as typed or resolved, and DomainName is kept alongside
                    // it. No SID is stored for names added this way.
                    DEI.Name = txt;
                    DEI.Description = "";
                    DEI.SchemaType = DirectoryEntryInfo.DeschemaType.other;
                    DEI.DomainName = DomainName;
                    if (Thread.CurrentThread.Equals(Application.Current.Dispatcher.Thread))
                        {
                        m_FilteredUsersAndGroups.Add(DEI);
                        }
                    else
                        {
                        Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal,
                        new Action(
                                delegate ()
                                {
                                m_FilteredUsersAndGroups.Add(DEI);
                            }
                        ));
                        }
                    }

                // Cleared whether the name was added or declined.
                FilterText = "";
                }
            catch (Exception e)
                {
                Globals.g_WPFThemes.DebugNotify(e);
                }

            finally
                {
                BusyMessage = "";
                SPIBaseSource.cSPI.SPIExit(iProcReason);
                }
            }




        /// <summary>
        /// Adds up to four well-known accounts for the selected entry to the results, using the
        /// same filter text and mode as the search.
        /// </summary>
        private void AddWellKnownGroups()
            {

            String DomainName = null;
            int iProcReason = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".AddWellKnownGroups", LandaRia.SPIBase.EnterExitTraceLevels.kinFunction);
            try
                {

                // Requires a non-null selection. Both callers reach this only after
                // GetGroupsAndUsers has checked for one.
                DomainName = m_SelectedDirectoryEntryInfo.Name;

                // For the local computer, matched case-insensitively, an empty domain name is
                // passed instead of the computer name.
                if (DomainName == null || string.Compare(DomainName, SPIStdBaseWLib.MachineName.LocalMachine.ComputerName, true) == 0)
                    {
                    DomainName = "";
                    }

                m_FilterText.Trim();
                // The four lookups run in this order. A "NetGetDcName" error rethrown by one call
                // lands in this catch and skips the remaining calls.
                AddWellKnownAccountInfo(SPIStdEnumLib.WinAPIs.WELL_KNOWN_SID_TYPE.WinBuiltinAdministratorsSid, DomainName);
                AddWellKnownAccountInfo(SPIStdEnumLib.WinAPIs.WELL_KNOWN_SID_TYPE.WinAccountDomainAdminsSid, DomainName);
                AddWellKnownAccountInfo(SPIStdEnumLib.WinAPIs.WELL_KNOWN_SID_TYPE.WinAuthenticatedUserSid, DomainName);
                AddWellKnownAccountInfo(SPIStdEnumLib.WinAPIs.WELL_KNOWN_SID_TYPE.WinWorldSid, DomainName);

                }

            catch (Exception ex)
                {
                SPIBaseSource.SPI_AssertErrAttach(ex);
                }
            finally
                {
                SPIBaseSource.cSPI.SPIExit(iProcReason);
                }
            }


        /// <summary>
        /// Resolves one well-known SID type for the given domain and adds it to the results if it
        /// passes the filter and its name is not already listed.
        /// </summary>
        private void AddWellKnownAccountInfo(SPIStdEnumLib.WinAPIs.WELL_KNOWN_SID_TYPE WellKnownTypeID, String DomainName)
            {
            MFTObjSecurityLib.MFTObjSecurity GWellKnownActSID = null;
            try
                {
                // A new MFTObjSecurity is built for every lookup from the global handles.
                GWellKnownActSID = new MFTObjSecurityLib.MFTObjSecurity(SPIBaseSource.cSPI, Globals.g_cSPIW, Globals.g_cMFTDb);


                SPIStdEnumLib.WinAPIs.WellKnownSidInfo WellKnownActInfo = GWellKnownActSID.GetAccountBySIDType(WellKnownTypeID, DomainName);

                // A null or empty SIDString means nothing is added for this type.
                if (WellKnownActInfo.SIDString != null && WellKnownActInfo.SIDString.Length > 0) 
                    {
                    bool AddThisObject = false;
                    // Empty text accepts the account. With text, only StartsWith (case-insensitive
                    // prefix) or ExactMatch (case-insensitive equality) can accept it, so NoFilter
                    // with text accepts nothing.
                    if (!string.IsNullOrEmpty(m_FilterText))
                        {
                        if (SelectedFilterType == DEFilterTypes.StartsWith)
                            {
                            if (WellKnownActInfo.UserName.StartsWith(m_FilterText, StringComparison.OrdinalIgnoreCase))
                                {
                                AddThisObject = true;
                                }

                            }
                        else if ((m_SelectedFilterType == DEFilterTypes.ExactMatch) && (string.Compare(WellKnownActInfo.UserName, m_FilterText, true) == 0))
                            {
                            AddThisObject = true;
                            }
                        }

                    else
                        {
                        AddThisObject = true;
                        }

                    if (AddThisObject)
                        {
                        // Duplicates are checked by name, ignoring case. Example: a directory
                        // result named "administrators" blocks a well-known "Administrators"
                        // entry.
                        if (m_FilteredUsersAndGroups.Where(fn => fn.Name.ToLower() == WellKnownActInfo.UserName.ToLower()).Count() == 0)
                            {
                            DirectoryEntryInfo DEI = new DirectoryEntryInfo(this);
                            DEI.Name = WellKnownActInfo.UserName;
                            DEI.SID = WellKnownActInfo.SIDString;
                            DEI.SchemaType = DirectoryEntryInfo.DeschemaType.other;
                            // This is "" for the local computer, so NameWithDomain shows the bare
                            // account name.
                            DEI.DomainName = DomainName;
                            if (Thread.CurrentThread.Equals(Application.Current.Dispatcher.Thread))
                            {
                                m_FilteredUsersAndGroups.Add(DEI);
                            }
                            else
                            {
                                Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal,
                                new Action(
                                        delegate ()
                                        {
                                            m_FilteredUsersAndGroups.Add(DEI);
                                        }
                                ));
                            }
                        }
                    }
                }
            }
            catch (Exception e)
                {
                SPIBaseSource.SPI_AssertErrAttach(e, "Error from GetAccountBySIDType. ");
                // Only errors whose message starts with "NetGetDcName" are rethrown, which stops
                // AddWellKnownGroups. All other errors are logged and the next lookup proceeds.
                if (e.Message.StartsWith("NetGetDcName"))
                    {
                    throw;
                    }

                }
            }

        /// <summary>
        /// Returns the entry's objectSid in its string form, or "" when the attribute is absent or
        /// conversion fails.
        /// </summary>
        private String SIDToString(DirectoryEntry ade)
            {
            string retVal = null;
            retVal = "";
            try
                {
                if (ade.Properties.Contains("objectSid") == true)
                    {
                    // The attribute holds the binary SID. It is read from offset 0 and rendered in
                    // the "S-1-…" text form.
                    retVal = new System.Security.Principal.SecurityIdentifier((byte[])ade.Properties["objectSid"].Value, 0).Value;
                    }


                }
            catch (Exception e)
                {
                Globals.g_WPFThemes.DebugNotify(e);
                }
            return retVal;
            }

    #endregion methods


    }




    /// <summary>
    /// Item type for both tree nodes and result rows. Only IsChecked raises a change notice; the
    /// other properties change silently.
    /// </summary>
    public class DirectoryEntryInfo : INotifyPropertyChanged
    {

        /// <summary>
        /// Search results from the LDAP and WinNT branches never set SchemaType, so they hold 0,
        /// which no named member uses. Checks elsewhere test only for dummy.
        /// </summary>
        public enum DeschemaType { computer = 1, domain = 2, other = 3, dummy = 4 };

        /// <summary>
        /// Used only as the sender of the IsChecked notice.
        /// </summary>
        private ActiveDirectoryHelper m_ParentAdHelper;
        private bool m_IsChecked = false;
        private ObservableCollection<DirectoryEntryInfo> m_Children = new ObservableCollection<DirectoryEntryInfo>();

        public DirectoryEntryInfo(ActiveDirectoryHelper ParentAdHelper)
            {
            m_ParentAdHelper = ParentAdHelper;
            }

    #region properties

        public event PropertyChangedEventHandler PropertyChanged;

        public Boolean IsLoadOnDemandEnabled { get; set; }
        public Boolean IsSelected { get; set; }
        /// <summary>
        /// Ticking or unticking an item changes the helper's SelectedUserGroupCount and
        /// SelectedGroups.
        /// </summary>
        public Boolean IsChecked
            {
            get
                {
                return m_IsChecked;
                }
            set
                {
                if (value != m_IsChecked)
                    {
                    m_IsChecked = value;
                    if (PropertyChanged != null)
                        {
                        // The sender is the helper and the property name is the helper's, so a
                        // listener on this item's event is told that the helper's count changed.
                        PropertyChanged(m_ParentAdHelper, new PropertyChangedEventArgs("SelectedUserGroupCount"));
                        }
                    }
                }
            }  

        /// <summary>
        /// The dummy node shows its description in brackets, for example "Domains - (Expand to load
        /// domain list)". Every other item shows its Name.
        /// </summary>
        public String DisplayText
            {
            get
                {
                String RetVal = null;
                if (this.SchemaType == DeschemaType.dummy)
                    {
                    RetVal = string.Format("{0} - ({1})", this.Name, this.Description);
                    }
                else
                    {
                    RetVal = this.Name;
                    }
                return RetVal;
                }
            }

        /// <summary>
        /// Produces a "domain/name" form. Examples: "DOM\jdoe" becomes "DOM/jdoe"; "DOM/jdoe" is
        /// kept; "jdoe" with DomainName "EMEA" becomes "EMEA/jdoe"; with no DomainName, "jdoe" is
        /// kept. Name must be non-null.
        /// </summary>
        public String NameWithDomain
            {
            get
                {
                String RetVal = null;
                if (Name.Contains("\\"))
                    {
                    RetVal = Name.Replace("\\", "/");
                    }
                else if (Name.Contains("/"))
                    {
                    RetVal = Name;
                    }
                else if (String.IsNullOrEmpty(DomainName))
                    {
                    RetVal = Name;
                    }
                else
                    {
                    RetVal = DomainName + "/" + Name;
                    }

                return RetVal;
                } 
            }


        public String Name { get; set; }
        public String FullName { get; set; }

        public DeschemaType SchemaType { get; set; }
        public String Description { get; set; }
        public String SID { get; set; }
        public String DomainName { get; set; }

        /// <summary>
        /// Filled only for the "Domains" node, by the domain loaders. Other nodes keep an empty
        /// collection.
        /// </summary>
        public ObservableCollection<DirectoryEntryInfo> Children
            {
            get
                {
                return m_Children;
                }

            }

    #endregion
        }
}
