using System.Windows.Controls;

namespace MFTFileStatus
{
    /// <summary>
    /// The Rule Sets tab: the selected hub's rule sets and their subfolders (treeBrowseRuleSets).
    /// </summary>
    public partial class BrowseRuleSetsControl : UserControl
    {
        public BrowseRuleSetsControl()
        {
            InitializeComponent();
        }
    }
}
