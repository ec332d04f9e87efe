/*
 * Hosts a Telerik grid of statistics and a button that jumps to the alerts view. The constructor
 * applies the grid theme from the shared Globals.g_WPFThemes object. The alerts button resets the
 * first saved alert query to wide-open filters, selects the alerts ribbon tab on the main window
 * and runs that query. The export handler swaps TextBlock cell values for their plain text. Each
 * handler brackets its work with SPIEnter/SPIExit tracing and reports any exception through
 * DebugNotify instead of rethrowing.
 */
using MFTUIDialogsLib;
using static SPIBaseSource;
using LandaRia;
using System;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;

namespace MFTFileStatus.Controls
{
    /// <summary>
    /// Interaction logic for PerformanceControl.xaml
    /// </summary>
    public partial class PerformanceControl : UserControl
    {
        #region Members

        private const string ModuleName = "PerformanceControl";

        /// <summary>
        /// Set once on the first Loaded event that finds the theme object present, then left true.
        /// </summary>
        private Boolean m_ControlLoaded = false;

        #endregion 

        public PerformanceControl()
        {
            InitializeComponent();
            Globals.g_WPFThemes.SetRadGridviewTheme(gridHubStats);
        }

        private void PerformanceControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Starts at 0, so the finally block still has a value to pass to SPIExit if SPIEnter
            // itself throws.
            int Level = 0;

            try
            {
                Level = cSPI.SPIEnter("PerformanceControl.PerformanceControl_Loaded", SPIBase.EnterExitTraceLevels.NormalEnterTrace);
                
                if ((Globals.g_WPFThemes != null) && (!m_ControlLoaded))
                {
                    m_ControlLoaded = true;
                }
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this, "", "");
            }
            finally
            {
                cSPI.SPIExit(Level);
            }
        }

        private void btnSystemAlerts_Click(object sender, RoutedEventArgs e)
        {
            int Level = 0;

            try
            {
                Level = cSPI.SPIEnter("PerformanceControl.btnSystemAlerts_Click", SPIBase.EnterExitTraceLevels.NormalEnterTrace);

                // If SavedQueryList is empty, indexing throws and the catch block reports it, so
                // no query runs.
                Globals.g_AlertsQueryObject.SelectedQuery = Globals.g_AlertsQueryObject.SavedQueryList[0];

                QueryDB.AlertQueriesRow CurQuery = Globals.g_AlertsQueryObject.SelectedQuery;

                // Empty ID lists and zero IDs clear those filters; the date bounds span the widest
                // allowed range; NumDays is set to 5.
                CurQuery.AlertIds = "";
                CurQuery.AlertTypes = "";
                CurQuery.DateHigh = SPIBase.DBDateSafeMax;
                CurQuery.DateLow = SPIBase.DBDateZero;
                CurQuery.FileId = 0;
                CurQuery.Flags = 9;
                CurQuery.FolderId = 0;
                CurQuery.NumDays = 5;
                CurQuery.NumHours = 0;
                CurQuery.RuleSetId = Guid.Empty;
                CurQuery.ServerId = 0;
                CurQuery.VolumeId = 0;

                Globals.g_MainWindow.ribbonBar.SelectedValue = Globals.g_MainWindow.tabAlerts;

                Globals.g_AlertsQueryObject.ExecuteAlertsQuery();
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this, "", "");
            }
            finally
            {
                cSPI.SPIExit(Level);
            }
        }


        private void gridPerformance_ElementExporting(object sender, GridViewElementExportingEventArgs e)
        {
            int Level = 0;

            try
            {
                // Uses AllMethodTrace rather than NormalEnterTrace because this runs once for
                // every exported element.
                Level = cSPI.SPIEnter("PerformanceControl.gridPerformance_ElementExporting", SPIBase.EnterExitTraceLevels.AllMethodTrace);

                // Exact type match, so subclasses of TextBlock pass through unchanged.
                if ((e.Value != null) && (e.Value.GetType() == typeof(TextBlock)))
                {
                    e.Value = (e.Value as TextBlock).Text;
                }
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this, "", "");
            }
            finally
            {
                cSPI.SPIExit(Level);
            }
        }


    }
}
