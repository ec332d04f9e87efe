/*
 * Code-behind for the RootPathProperties WPF user control, whose content and named elements come
 * from its XAML.
 */
using System.Windows.Controls;

namespace MFTDesktop
{
    /// <summary>
    /// Interaction logic for RootPathProperties.xaml
    /// </summary>
    public partial class RootPathProperties : UserControl
   {
      #region Constructors

      /// <summary>
      /// InitializeComponent has to run first, since it builds the XAML content and hooks up the
      /// handlers named there.
      /// </summary>
      public RootPathProperties()
        {
            InitializeComponent();
        }

        string TestFunction()
        { 
           UserControl test = (UserControl)this.Parent;
            return "";
        }
        #endregion

        private void RootPathDestCheck_PreviewMouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {

        }

      private void RootPathSourceCheck_Checked(object sender, System.Windows.RoutedEventArgs e)
      {

      }
   }
}
