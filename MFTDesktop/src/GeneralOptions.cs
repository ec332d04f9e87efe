/*
 * Holds the application-wide general settings (theme, retention periods, alpha-feature flag and UI
 * trace settings) for editing on a property tab, with a baseline and change tracking from the
 * MFTObject base. SetOriginalValues loads the baseline from two stores: retention values and the
 * alpha flag from database control values, and the trace settings from the current user's
 * registry. ApplyUpdates saves only the properties named in m_ChangedHash, restarts UI logging if
 * any trace setting changed, reloads the baseline and notifies the hub. CancelUpdates reloads the
 * baseline and discards edits.
 */
using Microsoft.Win32;
using MFTDbHubLib;
using MFTLicenseLib;
using LandaRia;
using SPIStdBaseWLib;
using SPIWPFLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace MFTDesktop
{
    /// <summary>
    /// Global Options object
    /// </summary>
    public class GeneralOptions : MFTObject
    {
        private const string ModuleName = "GeneralOptions";

        /// <summary>
        /// Empty means the default theme, not a named one; see SetOriginalValues and the theme case
        /// in ApplyUpdates.
        /// </summary>
        private string m_SelectedTheme = "";
        /// <summary>
        /// Built on first read of Themes and reused after that.
        /// </summary>
        private SortedDictionary<string, string> m_Themes;
        /// <summary>
        /// The retention fields are whole day counts loaded from control values; the setters accept
        /// any int, and no range is checked here.
        /// </summary>
        private int m_AlertRetention;
        private int m_ResolvedAlertRetention;
        private int m_HistoryRetention;
        private string m_UITraceFolder = "";
        private bool m_TraceUserInterface;
        private bool m_UITraceWrap;
        private int m_LogRetention;
        private bool _DisplayAlphaFeatures = false;

        public override string TreeNodeText => ObjectName;

        #region Constructors

        /// <summary>
        /// Initializes new instance of GeneralOptions
        /// </summary>
        public GeneralOptions()
        {
            SetObjectImageName();
            SetOriginalValues();
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// Selected theme name
        /// </summary>
        public string SelectedTheme
        {
            get { return m_SelectedTheme; }
            set
            {
                // Input is trimmed and null becomes empty, so "  Dark " and "Dark" are the same
                // selection.
                if ((value??"").Trim() != m_SelectedTheme)
                {
                    m_SelectedTheme = (value ?? "").Trim();
                    OnPropertyChanged("SelectedTheme");
                }
            }
        }

        /// <summary>
        /// Alert retention days
        /// </summary>
        public int AlertRetention
        {
            get { return m_AlertRetention; }
            set
            {
                if (value != m_AlertRetention)
                {
                    m_AlertRetention = value;
                    OnPropertyChanged("AlertRetention");
                }
            }
        }

        /// <summary>
        /// Remove resolved alerts after N days
        /// </summary>
        public int ResolvedAlertRetention
        {
            get { return m_ResolvedAlertRetention; }
            set
            {
                if (value != m_ResolvedAlertRetention)
                {
                    m_ResolvedAlertRetention = value;
                    OnPropertyChanged("ResolvedAlertRetention");
                }
            }
        }

        /// <summary>
        /// Transfer history retention days
        /// </summary>
        public int HistoryRetention
        {
            get { return m_HistoryRetention; }
            set
            {
                if (value != m_HistoryRetention)
                {
                    m_HistoryRetention = value;
                    OnPropertyChanged("HistoryRetention");
                }
            }
        }

        /// <summary>
        /// Log retention days
        /// </summary>
        public int LogRetention
        {
            get { return m_LogRetention; }
            set
            {
                if (value != m_LogRetention)
                {
                    m_LogRetention = value;
                    OnPropertyChanged("LogRetention");
                }
            }
        }

        /// <summary>
        /// Display alpha features or not
        /// </summary>
        public bool DisplayAlphaFeatures
        {
            get { return _DisplayAlphaFeatures; }
            set
            {
                if (value != _DisplayAlphaFeatures)
                {
                    _DisplayAlphaFeatures = value;
                    OnPropertyChanged("DisplayAlphaFeatures");
                }
            }
        }

        /// <summary>
        /// Display alpha feature radio button visibility for support org id use only
        /// </summary>
        public Visibility DisplayAlphaFeaturesVisibility
        {
            get
            {
                // Shows the alpha-feature option only when the licensed org id equals "1"; for any
                // other value it stays collapsed.
                return Globals.g_cSyncLicense.LicensedOrgId == "1" ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Folder where UI trace info is stored
        /// </summary>
        public string UITraceFolder
        {
            get { return m_UITraceFolder; }
            set
            {
                if ((value ?? "").Trim() != m_UITraceFolder)
                {
                    // The trimmed path is normalized by SPI_BackslashAtEnd before it is stored.
                    m_UITraceFolder = SPIBaseSource.cSPI.SPI_BackslashAtEnd((value ?? "").Trim(), "\\");
                    // If normalizing an empty input gives a lone backslash, an empty folder is
                    // stored instead, so "" keeps meaning no folder set.
                    if (m_UITraceFolder == "\\")
                    { m_UITraceFolder = ""; }
                    OnPropertyChanged("UITraceFolder");
                }
            }
        }

        /// <summary>
        /// Perform UI Trace?
        /// </summary>
        public bool TraceUserInterface
        {
            get { return m_TraceUserInterface; }
            set
            {
                if (value != m_TraceUserInterface)
                {
                    m_TraceUserInterface = value;
                    OnPropertyChanged("TraceUserInterface");
                }
            }
        }

        /// <summary>
        /// Use UI trace wrap file?
        /// </summary>
        public bool UITraceWrap
        {
            get { return m_UITraceWrap; }
            set
            {
                if (value != m_UITraceWrap)
                {
                    m_UITraceWrap = value;
                    OnPropertyChanged("UITraceWrap");
                }
            }
        }

        /// <summary>
        /// Available Themes
        /// </summary>
        public SortedDictionary<string, string> Themes
        {
            get
            {
                if (m_Themes == null)
                {//I have to do these weird conversions because modifying & returning a collection owned by WPFTheme messes up the look of trial theme
                    // The sorted copy ignores case in its keys.
                    m_Themes = new SortedDictionary<string, string>(WPFTheme.Themes, StringComparer.OrdinalIgnoreCase);
                    m_Themes.Remove("modern");
                    m_Themes.Remove("windows8touch");
                }
                return m_Themes;
            }
        }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Saves the changed settings; on validation errors it shows them and returns before
        /// anything is written, and the finally block still refreshes HasChanges.
        /// </summary>
        public override void ApplyUpdates(MftEntities PassedContext = null)
        {
            int enterId = 0;

            try
            {
                enterId = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ApplyUpdates");
                // Runs first so a bad trace folder stops the save before any value is written; on
                // success it may also rewrite the folder as a full path.
                ValidateAgentTracePath();
                if (HasErrors)
                {
                    Globals.g_WPFThemes.DisplayAlert(string.Format("Following errors must be fixed before saving changes: {0}{1}", Environment.NewLine, Error), null, null, WindowStartupLocation.CenterOwner);
                    RaisePropChngOnChangedPropertyErrors();
                    return; //Exit here
                }

                // Three trace properties share one registry write and one log restart, which run
                // once after the loop even if all three changed.
                bool traceSettingChanged = false;
                // Only properties recorded as changed are saved; unchanged ones cause no database
                // or registry write.
                foreach (string curProp in m_ChangedHash.Keys.Cast<string>())
                {
                    switch (curProp)
                    {
                        case "SelectedTheme":
                            //Will display a posible canceled dialog if no theme change no call, this should be ok since they can't change themes every day
                            if ((string.IsNullOrEmpty(m_SelectedTheme) == false && m_SelectedTheme != WPFTheme.ThemeName) || (string.IsNullOrEmpty(m_SelectedTheme) && WPFTheme.IsDefaultTheme == false))
                            {
                                Globals.g_WPFThemes.SaveThemeChange(m_SelectedTheme);
                                Globals.g_WPFThemes.DisplayAlert("Theme changes will not display properly until you restart your application. ");
                            }
                            break;
                        case "AlertRetention":
                            Globals.g_cMFTDb.ControlValueSet("AlertRetention", m_AlertRetention);
                            break;
                        case "ResolvedAlertRetention":
                            Globals.g_cMFTDb.ControlValueSet("ResolvedAlertRetention", m_ResolvedAlertRetention);
                            break;
                        case "HistoryRetention":
                            Globals.g_cMFTDb.ControlValueSet("HistoryRetention", m_HistoryRetention);
                            break;
                        case "LogRetention":
                            Globals.g_cMFTDb.ControlValueSet("LogRetention", m_LogRetention);
                            break;
                        case "DisplayAlphaFeatures":
                            Globals.g_cMFTDb.ControlValueSet("DisplayAlphaFeatures", DisplayAlphaFeatures);
                            // Also updates the global flag so the running app sees the new value
                            // without rereading the database.
                            Globals.g_DisplayAlphaFeatures = DisplayAlphaFeatures;
                            break;
                        case "UITraceFolder":
                        case "TraceUserInterface":
                        case "UITraceWrap":
                            traceSettingChanged = true;
                            break;
                    } //switch
                } //foreach

                if (traceSettingChanged)
                {
                    SaveValuesToRegistry();
                    // Logging is stopped before the folder changes so a new log starts in the new
                    // folder; if tracing is now off it stays stopped.
                    SPIBaseSource.cSPI.cSPILog.LogStop();
                    SPIBaseSource.cSPI.cSPILog.LogFolder = m_UITraceFolder;
                    if (m_TraceUserInterface)
                    {
                        if (m_UITraceWrap)
                        {
                            // With wrap on the log starts with 1000 as its last argument; with
                            // wrap off it starts with 0.
                            SPIBaseSource.cSPI.cSPILog.LogStart(true, true, 1000);//Opens UI wrap file
                        }
                        else
                        {
                            SPIBaseSource.cSPI.cSPILog.LogStart(true, true, 0);   //Opens UI file
                        }
                    }
                }
                // Reloads from the database and registry so the saved values become the new
                // baseline and the change list is emptied.
                SetOriginalValues();

                // Each save sends an Options change with a new id.
                Globals.SendDbUpdateToHub(new JalmeDor.MFTDBUpdate() { ChangeId = Guid.NewGuid(), ChangeType = JalmeDor.MFTDBUpdate.MFTDBUpdate_Types.Options });
            }
            catch (Exception tmpException)
            {
                Globals.g_WPFThemes.DebugNotify(tmpException);
                // The exception is reported and then rethrown, so the caller sees the failure; the
                // finally block still runs.
                throw;
            }
            finally
            {
                OnPropertyChanged("HasChanges", true);    //Update save button status
                SPIBaseSource.cSPI.SPIExit(enterId);
            }
        }

        /// <summary>
        /// Cancel all property changes
        /// Overridden because for global options this cancel will happen on every properties screen
        /// </summary>
        public override void CancelUpdates()
        {
            try
            {
                // Restores the stored values; any error is reported and swallowed, so cancel never
                // throws.
                SetOriginalValues();
            }
            catch (Exception tmpException)
            {
                Globals.g_WPFThemes.DebugNotify(tmpException);
            }
        }

        /// <summary>
        /// Invokes wizard for a create operation
        /// </summary>
        /// <param name="WizardOptions">Wizard options</param>
        /// <returns>Boolean indicating true if operation was completed or false if operation was canceled</returns>
        public override bool CreateWithWizard(WizardOptionFlags WizardOptions = WizardOptionFlags.None)
        {
            throw new NotSupportedException();
        }

        public override bool DeleteItem(MftEntities PassedContext = null)
        {
            throw new NotSupportedException();

        }

        /// <summary>
        /// A plain auto-property, unlike the profile-backed name in FtpProfileObject.
        /// </summary>
        public override string ObjectName { get; set; }

        public override string ObjectTypeName
        {
            get
            {
                return "General Options";
            }
        }

        public override PropTabItem RunWizard(ref WizardNavigation WizNav)
        {
            // Returns null, so this object gives no wizard page.
            return null;
        }

        /// <summary>
        /// Rebuilds the baseline: clears the original and changed hashes and errors, then loads
        /// each value and caches it right away. Each cache call must follow its load, or it would
        /// store the old value as the original.
        /// </summary>
        protected override void SetOriginalValues(bool IsNewItem = false, bool RaiseChangeEvents = false)
        {
            int enterId = 0;
            try
            {
                enterId = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".SetOriginalValues");
                //Dictionaries / hashes
                m_OriginalHash.Clear();
                m_ChangedHash.Clear();
                ClearPropertyErrors();

                //Local variables
                m_SelectedTheme = WPFTheme.ThemeName;
                // The default theme is held as "", matching the empty-selection test in
                // ApplyUpdates.
                if (WPFTheme.IsDefaultTheme)
                { m_SelectedTheme = ""; }
                CacheOriginalPropertyValue("SelectedTheme", RaiseChangeEvents);

                // The second argument is the value used when no control value is stored: 21 days
                // here, 7, 90 and 45 for the next three, and false for the alpha flag.
                m_AlertRetention = Globals.g_cMFTDb.ControlValueGet("AlertRetention", 21);
                CacheOriginalPropertyValue("AlertRetention", RaiseChangeEvents);

                m_ResolvedAlertRetention = Globals.g_cMFTDb.ControlValueGet("ResolvedAlertRetention", 7);
                CacheOriginalPropertyValue("ResolvedAlertRetention", RaiseChangeEvents);

                m_HistoryRetention = Globals.g_cMFTDb.ControlValueGet("HistoryRetention", 90);
                CacheOriginalPropertyValue("HistoryRetention", RaiseChangeEvents);

                m_LogRetention = Globals.g_cMFTDb.ControlValueGet("LogRetention", 45);
                CacheOriginalPropertyValue("LogRetention", RaiseChangeEvents);

                // Unlike the lines above, this goes through the property setter, so
                // OnPropertyChanged is called when the loaded value differs from the current one.
                DisplayAlphaFeatures = Globals.g_cMFTDb.ControlValueGet("DisplayAlphaFeatures", false);
                CacheOriginalPropertyValue("DisplayAlphaFeatures", RaiseChangeEvents);


                // Sets the three trace fields from the registry before they are cached; if reading
                // fails, the error is reported and the fields keep their earlier values.
                GetValuesFromRegistry();
                CacheOriginalPropertyValue("UITraceFolder", RaiseChangeEvents);
                CacheOriginalPropertyValue("TraceUserInterface", RaiseChangeEvents);
                CacheOriginalPropertyValue("UITraceWrap", RaiseChangeEvents);

            }
            catch (Exception tmpException)
            {
                Globals.g_WPFThemes.DebugNotify(tmpException);
                throw;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(enterId);
            }
        }

        /// <summary>
        /// UI specific properties
        /// </summary>
        protected override void SetUIProperties()
        {
        }


        /// <summary>
        /// Lets the user choose the trace folder and assigns it through the UITraceFolder setter,
        /// so it is normalized and a change is raised.
        /// </summary>
        public void BrowseForUIFolder()
        {
            int enterId = 0;
            try
            {
                enterId = SPIBaseSource.cSPI.SPIEnter("GeneralOptions.BrowseUI_Click");
                System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog();
                dialog.RootFolder = System.Environment.SpecialFolder.MyComputer;
                // The dialog opens on the current trace folder.
                dialog.SelectedPath = m_UITraceFolder;
                dialog.ShowNewFolderButton = true;
                dialog.Description = SPIBaseSource.SPI_Msg(3759);
                // The dialog result is not checked; after a cancel SelectedPath keeps the starting
                // folder, so the same value is assigned again.
                dialog.ShowDialog();
                if (((dialog.SelectedPath ?? "").Trim()).Length > 0)
                {
                    UITraceFolder = SPIBaseSource.cSPI.SPI_BackslashAtEnd((dialog.SelectedPath ?? "").Trim(), "\\");
                }
                dialog.Dispose();
                dialog = null;
            }
            catch (Exception tmpException)
            {
                Globals.g_WPFThemes.DebugNotify(tmpException);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(enterId);
            }
        }

        private void ValidateAgentTracePath()
        {
            try
            {
                // Any earlier error is cleared first, so a fixed path no longer blocks saving.
                UpdatePropertyError("UITraceFolder", null);
                if ((m_UITraceFolder ?? "").Length > 0)
                {
                    try
                    {
                        if (Path.IsPathRooted(m_UITraceFolder) == false)
                        {
                            UpdatePropertyError("UITraceFolder", "Your trace path is invalid. ");
                            return; //exit point
                        }
                        else { m_UITraceFolder = System.IO.Path.GetFullPath(m_UITraceFolder); }
                    }
                    catch (Exception tmpException)
                    {
                        // GetFullPath can throw on malformed paths; the exception message is added
                        // to the property error instead of being thrown.
                        UpdatePropertyError("UITraceFolder", "Your trace path is invalid. \r\n" + SPIException.SPI_ExceptionMessage(tmpException));
                    }
                } //if
            }
            catch (Exception tmpException)
            {
                Globals.g_WPFThemes.DebugNotify(tmpException);
            }
        }


        /// <summary>
        /// Get global options off of our registry hive
        /// </summary>
        private void GetValuesFromRegistry()
        {
            RegistryKey keyMFT = null;
            int enterId = 0;

            try
            {
                enterId = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name);
                //Open our keys
                keyMFT = Registry.CurrentUser.OpenSubKey((SPIBaseSource.cSPI.ProductRegBaseKeyWithVer + "\\MFTDesktop"), false);
                if (keyMFT == null)
                {   //Create key if it doesn't exist
                    // The key is created if missing, so on first run the values below are read as
                    // absent.
                    keyMFT = Registry.CurrentUser.CreateSubKey(SPIBaseSource.cSPI.ProductRegBaseKeyWithVer + "\\MFTDesktop");
                    if (keyMFT == null)
                    { // upd108
                        SPIBaseSource.cSPI.SPI_ErrAttach(1010, "Unable to open registry key: " + SPIBaseSource.cSPI.ProductRegBaseKeyWithVer + "\\Desktop");
                        SPIBaseSource.cSPI.SPI_ErrRaise();
                    }
                }

                // A missing or unparsable value makes TryParse return false and set the flag to
                // false, which is the default for both booleans.
                Boolean.TryParse((keyMFT.GetValue("TraceUserInterface") == null) ? null : Convert.ToString(keyMFT.GetValue("TraceUserInterface")), out m_TraceUserInterface);
                m_UITraceFolder = (keyMFT.GetValue("UITraceFolder") == null) ? "" : Convert.ToString(keyMFT.GetValue("UITraceFolder"));
                Boolean.TryParse((keyMFT.GetValue("UITraceWrap") == null) ? null : Convert.ToString(keyMFT.GetValue("UITraceWrap")), out m_UITraceWrap);
            } // try
            catch (Exception tmpException)
            {
                // Errors are reported against the main window and not rethrown.
                Globals.g_WPFThemes.DebugNotify(tmpException, Globals.g_MainWindow);
            } // catch
            finally
            {
                if (keyMFT != null)
                {
                    // Closed in finally so the handle is released on success or failure.
                    keyMFT.Close();
                    keyMFT = null;
                } // if
                SPIBaseSource.cSPI.SPIExit(enterId);
            } // finally

            return;
        } // GetValuesFromRegistry

        /// <summary>
        /// Access our hives global registry values  
        /// </summary>
        private void SaveValuesToRegistry()
        {
            RegistryKey keyMFT = null;
            int enterId = 0;

            try
            {
                enterId = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name);
                //Open our subkey
                keyMFT = Registry.CurrentUser.OpenSubKey((SPIBaseSource.cSPI.ProductRegBaseKeyWithVer + "\\MFTDesktop"), true);
                if (keyMFT == null)
                {   //Create key if it doesn't exist
                    keyMFT = Registry.CurrentUser.CreateSubKey(SPIBaseSource.cSPI.ProductRegBaseKeyWithVer + "\\MFTDesktop");
                    if (keyMFT == null)
                    { // upd108
                        SPIBaseSource.cSPI.SPI_ErrAttach(1010, "Unable to open registry key: " + SPIBaseSource.cSPI.ProductRegBaseKeyWithVer + "\\Desktop");
                        SPIBaseSource.cSPI.SPI_ErrRaise();
                    } //if
                }

                // RegistryKey.SetValue stores a bool as its string form ("True"/"False"), which
                // Boolean.TryParse in GetValuesFromRegistry reads back.
                keyMFT.SetValue("TraceUserInterface", m_TraceUserInterface);
                // Null becomes empty before the write, and the field is updated to match.
                m_UITraceFolder = (m_UITraceFolder ?? "");
                keyMFT.SetValue("UITraceFolder", m_UITraceFolder);
                keyMFT.SetValue("UITraceWrap", m_UITraceWrap);

            } //try
            catch (Exception tmpException)
            {
                Globals.g_WPFThemes.DebugNotify(tmpException, Globals.g_MainWindow);
            } //catch
            finally
            {
                if (keyMFT != null)
                {
                    keyMFT.Close();
                    keyMFT = null;
                } // if
                SPIBaseSource.cSPI.SPIExit(enterId);
            } // finally

            return;
        } // SaveValuesToRegistry

        #endregion Methods

        internal override void SetObjectImageName()
        {
            ObjectImageName = "AgentIcon";
        }
    }
}
