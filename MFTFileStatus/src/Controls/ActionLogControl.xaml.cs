using System.Windows.Controls;

namespace MFTFileStatus
{
    /// <summary>
    /// The Actions Log tab: the completed actions of the query (gridActionsLog). The export-only columns show while a file is exported.
    /// </summary>
    public partial class ActionLogControl : UserControl
    {
        public ActionLogControl()
        {
            InitializeComponent();
        }

        internal void ShowExportColumns()
        {
            foreach (Telerik.Windows.Controls.GridViewColumn Column in new Telerik.Windows.Controls.GridViewColumn[] { colRecordNumber, colRuleSetId })
                Column.IsVisible = true;
        }

        internal void HideExportColumns()
        {
            foreach (Telerik.Windows.Controls.GridViewColumn Column in new Telerik.Windows.Controls.GridViewColumn[] { colRecordNumber, colRuleSetId })
                Column.IsVisible = false;
        }
    }
}
