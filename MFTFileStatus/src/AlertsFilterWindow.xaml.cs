/*
 * Lets the user change the job, day and hour filters of the alert query that the Alerts tab runs
 * next. On load it fills the job combo from g_RuleSetDictionary sorted by name and preselects the
 * rule set whose RuleSetId matches the query. OK writes the choices back into that same shared
 * SelectedQuery row, so the caller sees the edits only through that row.
 */
using System;
using System.Linq;
using System.Windows;

namespace MFTFileStatus
{
    /// <summary>
    /// Edits the filters of the query the tab runs next (Globals.g_AlertsQueryObject.SelectedQuery): the job and the last days and hours.
    /// </summary>
    public partial class AlertsFilterWindow : Window
    {
        private const string ModuleName = "AlertsFilterWindow";

        public AlertsFilterWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Globals.g_WPFThemes.SetWindowToTheme(this);
            var Query = Globals.g_AlertsQueryObject.SelectedQuery;
            comboJobs.ItemsSource = Globals.g_RuleSetDictionary.Values.OrderBy(j => j.ObjectName).ToList();
            // When no rule set matches, for example a query whose RuleSetId is Guid.Empty, the
            // combo starts with no selection.
            comboJobs.SelectedItem = Globals.g_RuleSetDictionary.Values.FirstOrDefault(j => j.MFTRuleSetStatus.RuleSetId == Query.RuleSetId);
            txtNumDays.Text = Query.NumDays.ToString();
            txtNumHours.Text = Query.NumHours.ToString();
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".btnOK_Click");
                var Query = Globals.g_AlertsQueryObject.SelectedQuery;
                // With no job chosen the query's RuleSetId becomes Guid.Empty.
                Query.RuleSetId = (comboJobs.SelectedItem as RuleSetStatus)?.MFTRuleSetStatus.RuleSetId ?? Guid.Empty;
                // Text that is not an integer, such as "abc" or an empty box, is stored as 0.
                Query.NumDays = int.TryParse(txtNumDays.Text, out int Days) ? Days : 0;
                Query.NumHours = int.TryParse(txtNumHours.Text, out int Hours) ? Hours : 0;
                // Setting DialogResult closes the dialog; if an exception occurs first, the dialog
                // stays open and the fields already assigned keep their new values.
                DialogResult = true;
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        }
    }
}
