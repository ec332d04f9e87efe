namespace MFTDesktop
{
    public partial class MainWindow
    {
        /// <summary>
        /// The ribbon tabs of the main window; GettingStarted is the one shown before any other is chosen.
        /// </summary>
        public enum SelectedTabType : int
        {
            GettingStarted = 0, Desktop = 1, GlobalOptions = 2, Status = 3
        }
    }
}
