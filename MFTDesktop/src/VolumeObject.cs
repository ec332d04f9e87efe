/*
 * Wraps one Volume row for the desktop's property tabs: path, name and serial are read straight
 * from the row, while MaxFileCopies and MaxDiskBusy are copied into editable fields. The
 * constructor and RefreshVolumeEntity both end in RefreshVolume, which reloads those fields,
 * caches them as originals and rebuilds the General and Throttling tabs. ApplyUpdates validates
 * the edits and sends them to the hub as a SetVolumeSettings request rather than writing the row.
 * CancelUpdates restores the fields from the row currently held. Volumes cannot be created,
 * deleted or renamed through this object.
 */
using System;
using System.Linq;
using System.Windows;
using MFTConnectorLib;
using JalmeDor;
using MFTLicenseLib;
using MFTDbHubLib;
using static SPIBaseSource;
using WelreRix;
using SPIStdEnumLib;
using System.Data.Entity;

namespace MFTDesktop
{
    public class VolumeObject : MFTObject
    {
        const string ModuleName = "VolumeObject";

        private Volume m_VolumeEntity;

        /// <summary>
        /// Editable copies of the row's settings, bound to the UI; MaxDiskBusy is kept here as a
        /// whole percent.
        /// </summary>
        private short m_MaxFileCopies;
        private Int32 m_MaxDiskBusy;

        /// <summary>
        /// Looks up the owning server on every read. No server row gives the volume path, and
        /// storage type 1 gives only the server name. Type 2 puts the server name in brackets
        /// before the path, and any other type returns null.
        /// </summary>
        public override string TreeNodeText { get{
            string treeNodeText = null;

            using (MFTEntitiesWrapper mftEntitiesWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted))
            {
                var primaryStorage = (from s in mftEntitiesWrapper.MFTEntities.Servers where s.ServerId == this.ServerId select new { s.StorageType, s.ServerName }).FirstOrDefault();
                if (primaryStorage == null)
                {
                    treeNodeText = this.VolumePath;
                }
                else if (primaryStorage.StorageType == 1)
                {
                    treeNodeText = primaryStorage.ServerName;
                }
                else if (primaryStorage.StorageType == 2)
                {
                    treeNodeText = $"[{ primaryStorage.ServerName}] { this.VolumePath}";
                }
            }

            return treeNodeText;
        } }
  
        public int ServerId => m_VolumeEntity.ServerId;
        public int VolumeId => m_VolumeEntity.VolumeId;
        
        public VolumeObject(Volume VolumeEntity, SPIEnums.PermissionGrantedFlags Permissions)
        {
            m_VolumeEntity = VolumeEntity;
            this.Permissions = Permissions;

            SetObjectImageName();
            RefreshVolume();
        }

        /// <summary>
        /// Takes NewEntity when one is given; otherwise it re-reads the row with the current
        /// VolumeId, untracked, in its own read-committed context. Either way RefreshVolume then
        /// overwrites the edit fields from the new row, which discards unsaved edits.
        /// </summary>
        public void RefreshVolumeEntity(Volume NewEntity = null)
        {
            if (NewEntity != null)
            {
                m_VolumeEntity = NewEntity;
            }
            else
            {
                using (MFTEntitiesWrapper mftEntitiesWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted))
                {
                    MFTDbHubLib.MftEntities EntitiesContext = mftEntitiesWrapper.MFTEntities;

                    // The lambda runs before the assignment, so it still reads the id of the row
                    // being replaced.
                    m_VolumeEntity = EntityHelper.ExecuteLinqQuery(() => EntitiesContext.Volumes.AsNoTracking().Where(v => v.VolumeId == m_VolumeEntity.VolumeId).FirstOrDefault(), nameof(m_VolumeEntity));
                }
            }

            RefreshVolume();
        }

        void RefreshVolume()
        {
            this.NameIsReadOnly = true;
            SetOriginalValues(false, false);
            SetUIProperties();
        }

        #region Properties and Methods for the UI
        public string VolumeName => m_VolumeEntity.VolumeName;

        public string VolumePath => m_VolumeEntity.VolumePath;

        public int VolumeSerial => m_VolumeEntity.VolumeSerial;

        /// <summary>
        /// Both setters notify only on a real change, so setting the same value again raises no
        /// event.
        /// </summary>
        public short MaxFileCopies
        {
            get { return m_MaxFileCopies; }
            set
            {
                if (value != m_MaxFileCopies)
                {
                    m_MaxFileCopies = value;
                    OnPropertyChanged("MaxFileCopies");
                }
            }
        }
        public string MaxFileCopiesDescription { get { return "The agent will attempt to limit the number of simultaneous file copies to this number. Zero indicates no limit. "; } }
        public int MaxDiskBusy
        {
            get { return m_MaxDiskBusy; }
            set
            {
                if (value != m_MaxDiskBusy)
                {
                    m_MaxDiskBusy = value;
                    OnPropertyChanged("MaxDiskBusy");
                }
            }
        }
        public string MaxDiskBusyDescription { get { return "Maximum disk busy time On this machine. Specify a value from 10 to 100. Zero and 100 indicate no throttling for disk busy on this volume. Throttling from other sources may also apply. "; } }

        #endregion  //UI Properties

        #region Configuration support

        /// <summary>
        /// Validation, the hub request and the clearing of m_ChangedHash run in that order. An
        /// invalid value, a warning response or an exception returns before the clear, so the edits
        /// stay pending. The finally block raises HasChanges in every case. A successful save does
        /// not update the held row.
        /// </summary>
        public override void ApplyUpdates(MFTDbHubLib.MftEntities PassedContext = null)
        {
            int SpiEnter = 0;
            try
            {
                SpiEnter = cSPI.SPIEnter("VolumeObject.ApplyUpdates");

                // Accepts 0 and 10 through 100: 5 fails the third test and 101 fails the second,
                // while 0, 10 and 100 pass.
                if (m_MaxDiskBusy < 0 || m_MaxDiskBusy > 100 || (m_MaxDiskBusy > 0 && m_MaxDiskBusy < 10))
                {
                    Globals.g_WPFThemes.DisplayAlert("MaxDiskBusy must be 0, 100, or between 10-100");
                    return;
                }

                var model = new MFTVolumeModel()
                {
                    MaxDiskBusy = m_MaxDiskBusy,
                    MaxFileCopies = m_MaxFileCopies,
                    VolumeId = m_VolumeEntity.VolumeId
                };

                var request = new MFTHubRequest
                {
                    RequestType = JalmeDor.MFTHubRequest.RequestTypes.SetVolumeSettings,
                    VolumeId = m_VolumeEntity.VolumeId,
                    VolumeModel = model
                };

                var response = Globals.HubConnector.HubRequest(request);

                if (response.IsWarning)
                {
                    Globals.g_WPFThemes.DisplayAlert($"Unable to update volume - {response.Message}");
                    return;
                }

                m_ChangedHash.Clear();
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
            finally
            {
                OnPropertyChanged("HasChanges", true);
                cSPI.SPIExit(SpiEnter);
            }
        }

        /// <summary>
        /// Drops pending edits and errors, then reloads the fields from the held row with change
        /// events raised, so bound controls show the original values again. The database is not
        /// re-read.
        /// </summary>
        public override void CancelUpdates()
        { 
            try
            {
                m_ChangedHash.Clear();
                ClearPropertyErrors();
                SetOriginalValues(false, true);
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
            finally
            {
                OnPropertyChanged("HasChanges", true);
            }
        }
        /// <summary>
        /// Volumes have no creation wizard; both this method and RunWizard throw
        /// NotSupportedException.
        /// </summary>
        public override bool CreateWithWizard(WizardOptionFlags WizardOptions = WizardOptionFlags.None)
        { 
            throw new NotSupportedException();
        }

        /// <summary>
        /// Deletion is refused by returning false without touching the context.
        /// </summary>
        public override bool DeleteItem(MFTDbHubLib.MftEntities PassedContext = null)
        {
            return false;
        }
        
        /// <summary>
        /// The object's name is always the volume path; assigned values are discarded.
        /// </summary>
        public override string ObjectName
        {
            get { return this.VolumePath; }
            set { ; }
        }

        public override string ObjectTypeName => "Volume";

        public override PropTabItem RunWizard(ref WizardNavigation WizNav)
        { 
            throw new NotSupportedException();
        }

        #endregion

        #region Private Methods
        /// <summary>
        /// Clears the cached originals and caches both throttling values again from the row
        /// currently held, so later edits are measured against that row. IsNewItem plays no part
        /// here.
        /// </summary>
        protected override void SetOriginalValues(bool IsNewItem = false, bool RaiseChangeEvents = false)
        {
            int SpiEnter = 0;
            try
            {
                SpiEnter = cSPI.SPIEnter("VolumeObject.SetOriginalValues");

                m_OriginalHash.Clear();

                m_MaxFileCopies = m_VolumeEntity.MaxFileCopies;
                this.CacheOriginalPropertyValue("MaxFileCopies", RaiseChangeEvents);

                // The row value is scaled to a whole percent, e.g. 0.25 becomes 25.
                m_MaxDiskBusy = Convert.ToInt32(m_VolumeEntity.MaxDiskBusy * 100);
                this.CacheOriginalPropertyValue("MaxDiskBusy", RaiseChangeEvents);
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
            finally
            {
                cSPI.SPIExit(SpiEnter);
            }
        }

        /// <summary>
        /// Clearing first keeps repeated refreshes from stacking duplicate tabs. General is added
        /// first and selected, and Throttling second.
        /// </summary>
        protected override void SetUIProperties()
        {
            try
            {
                this.UIPropertyControls.Clear();

                PropTabItem newTabItem = new PropTabItem(PropTabItem.UIPropertyTabs.VolumeGeneral);
                newTabItem.MFTObject = this;
                newTabItem.IsSelected = true;
                this.UIPropertyControls.Add(newTabItem);

                PropTabItem throttlingControl = new PropTabItem(PropTabItem.UIPropertyTabs.VolumeThrottling);
                throttlingControl.MFTObject = this;
                this.UIPropertyControls.Add(throttlingControl);
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
        }

        internal override void SetObjectImageName()
        {
            this.ObjectImageName = "VolumeIcon";
        }
        #endregion
    }
}
