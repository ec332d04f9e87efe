/*
 * Only builds the new-server view from its markup; it adds no handlers or theming.
 */
using System.Windows.Controls;

namespace MFTDesktop
{
    public partial class ServerNewServerControl : UserControl
    {
        #region Constructor(s)

        public ServerNewServerControl()
        {
            this.InitializeComponent();
        }

        #endregion // Constructor(s)
    }
}
