using System.Windows.Controls;

namespace MFTFileStatus
{
    /// <summary>
    /// The Browse Files tab: the selected hub's root paths, their folders and files (FileTreeView).
    /// </summary>
    public partial class BrowseFilesControl : UserControl
    {
        public BrowseFilesControl()
        {
            InitializeComponent();
        }
    }
}
