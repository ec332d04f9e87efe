/*
 * Lists file-state rows that collide, meaning rows that share a volume, a parent folder and a file
 * name but have a different FileId. On load the control binds to itself. Check_Click opens a
 * read-committed database wrapper and rebuilds the MismatchedStates collection, which the bound
 * view shows.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MFTDesktop;
using WelreRix;
using SPIStdEnumLib;
using Telerik.Windows.Controls;
using SPIWPFLib;
using SPIComServiceSetLib;

namespace MFTDesktop
{
    /// <summary>
    /// Interaction logic for FileStateIntegrityControl.xaml
    /// </summary>
    public partial class FileStateIntegrityControl : UserControl
    {
        // Indicate whether the window's layout and template controls have been created
        bool m_ControlLoaded = false;

        bool EventsSubscribed = false;

        public FileStateIntegrityControl()
        {
            InitializeComponent();
            SubscribeToEvents();
        }

        private void SubscribeToEvents()
        {
            if (EventsSubscribed == true)
                return;

            EventsSubscribed = true;
            Loaded += FileStateIntegrityControl_Loaded;
        }

        private void FileStateIntegrityControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (m_ControlLoaded == false)
            {
                Globals.g_WPFThemes.SetControlToTheme(this);
                m_ControlLoaded = true;
            }

            // Runs on every load, not only the first, so bindings in the markup, including
            // MismatchedStates, resolve against this control.
            DataContext = this;
        }

        private void Check_Click(object sender, RoutedEventArgs e)
        {
            using (var wrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted, connectionId: 0, useSerializable: false))
            {
                var oEnt = wrapper.MFTEntities;
                // Cleared first so that each check replaces the previous results instead of adding
                // to them.
                MismatchedStates.Clear();

                var oStateList = oEnt.FileStates
                            .OrderBy(fn => fn.FileName);
                foreach (var State in oStateList)
                {
                    // One query per state row, so a table with N rows issues N extra queries. Each
                    // collision is found from both sides: for rows A and B that match, A's pass
                    // adds (A expected, B mismatched) and B's pass adds the reverse, so three
                    // matching rows give six entries.
                    var oMisMatchList = oEnt.FileStates
                                        .Where(fn => fn.FileName == State.FileName && fn.ParentFolderId == State.ParentFolderId && State.FileId != fn.FileId && fn.VolumeId == State.VolumeId)
                                        .ToList();
                    foreach (var oMisList in oMisMatchList)
                    {
                        var oChk = new StateCheckObj();
                        oChk.FileName = State.FileName;
                        oChk.ExpectedFileId = State.FileId;
                        oChk.MismatchedFileId = oMisList.FileId;
                        oChk.MismatchedInstanceId = oMisList.FileInstanceId;
                        MismatchedStates.Add(oChk);
                    }
                }
            }
        }

        /// <summary>
        /// An ObservableCollection, so each Add and Clear notifies bound views. The property has
        /// only a getter, so this instance is never replaced, only cleared and refilled.
        /// </summary>
        private ObservableCollection<StateCheckObj> _MisMatchedStates = new ObservableCollection<StateCheckObj>();
        public ObservableCollection<StateCheckObj> MismatchedStates
        {
            get { return _MisMatchedStates; }
        }

        /// <summary>
        /// One reported collision: the reference row's FileId, plus the FileId and FileInstanceId
        /// of the row that conflicts with it.
        /// </summary>
        public class StateCheckObj
        {
            public string FileName { get; set; }
            public long ExpectedFileId { get; set; }
            public long MismatchedFileId { get; set; }
            public long MismatchedInstanceId { get; set; }
        }
    }
}
