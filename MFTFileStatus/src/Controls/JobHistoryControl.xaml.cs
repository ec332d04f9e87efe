using System.Windows.Controls;

namespace MFTFileStatus
{
    /// <summary>
    /// The Job History tab: the runs of the chosen job (gridJobHistory). The export-only columns show while a file is exported.
    /// </summary>
    public partial class JobHistoryControl : UserControl
    {
        public JobHistoryControl()
        {
            InitializeComponent();
        }

        internal void ShowExportColumns()
        {
            foreach (Telerik.Windows.Controls.GridViewColumn Column in new Telerik.Windows.Controls.GridViewColumn[] { colExecId, colRuleSetId })
                Column.IsVisible = true;
        }

        internal void HideExportColumns()
        {
            foreach (Telerik.Windows.Controls.GridViewColumn Column in new Telerik.Windows.Controls.GridViewColumn[] { colExecId, colRuleSetId })
                Column.IsVisible = false;
        }
    }
}
