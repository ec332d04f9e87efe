using System.Windows.Controls;

namespace MFTFileStatus
{
    /// <summary>
    /// The Root Summary tab: the selected hub's servers and root paths (StatusTree), and the hub's performance.
    /// </summary>
    public partial class RootSummaryTreeControl : UserControl
    {
        public RootSummaryTreeControl()
        {
            InitializeComponent();
        }
    }
}
