/*
 * Holds one hub's live status counters (queues, active scans, actions, locks, alerts, queued
 * bytes) as bindable properties. Each setter does the same three steps: it ignores a value equal
 * to the current one, writes a log line through SPIBaseSource.cSPI.cSPILog when logging is active,
 * then calls OnPropertyChanged. OnPropertyChanged sets HasChanges and raises PropertyChanged, so
 * listeners and a dirty-flag poller both see each real change. HubDestBytesQueuedFormatted has no
 * field of its own; it is recomputed from HubDestBytesQueued on every read.
 */
using System;
using System.Runtime.Serialization.Formatters.Binary;
using System.ComponentModel;

namespace ObleRen
{
    /// <summary>
    /// The attribute lets instances be serialized; all state is in the auto-properties and backing
    /// fields below.
    /// </summary>
    [Serializable()]
    public class HubStatusItem : INotifyPropertyChanged
    {
        #region Events
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// HasChanges is set before the subscriber check, so a change is recorded even when nothing
        /// listens. No code here clears it; whoever consumes the flag must reset it to false.
        /// </summary>
        public void OnPropertyChanged(string name)
        {
            HasChanges = true;
            if (PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }
        #endregion


        #region Private Enumerators
        private static string ModuleName = "HubStatusItem";
        #endregion

        /// <summary>
        /// Internal, so only code in the same assembly can create items. Counters start at zero and
        /// HubName at null until assigned.
        /// </summary>
        internal HubStatusItem()
        {

        }


        /// <summary>
        /// Set by every effective property change through OnPropertyChanged. A plain assignment
        /// here raises no event.
        /// </summary>
        public bool HasChanges { get; set; }                // Has anyting in this object changed?

        public string HubName { get; set; }                 // Name of Hub that this object represents
        /// <summary>
        /// Stored separately and never derived from HubName here, so the two can drift if only one
        /// is set.
        /// </summary>
        public string HubNameUpper { get; set; }


        private long _HubQueuedFolderScans;
        public long HubQueuedFolderScans
        {
            get
            {
                return _HubQueuedFolderScans;
            }
            set
            {
                // The equality guard is what keeps repeated updates quiet. If the counter is
                // already 5, setting it to 5 writes no log line, raises no event and leaves
                // HasChanges unchanged.
                if (value != _HubQueuedFolderScans)
                {
                    _HubQueuedFolderScans = value;
                    // The log check happens after the field is written, so the message shows the
                    // new value. With "{1:n0}", 1234567 is written with group separators and no
                    // decimals, such as "1,234,567" under an English culture. A null HubName
                    // formats as empty text.
                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                        SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("HubName={0}, HubQueuedFolderScans={1:n0}", HubName, _HubQueuedFolderScans), true, true);

                    OnPropertyChanged("HubQueuedFolderScans");
                }
            }
        }


        private long _HubQueuedStateScans;
        public long HubQueuedStateScans
        {
            get
            {
                return _HubQueuedStateScans;
            }
            set
            {
                // As in every setter here, only a different value goes on to log and notify.
                if (value != _HubQueuedStateScans)
                {
                    _HubQueuedStateScans = value;
                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                        SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("HubName={0}, HubQueuedStateScans={1:n0}", HubName, _HubQueuedStateScans), true, true);

                    OnPropertyChanged("HubQueuedStateScans");
                }
            }
        }


        private int _HubActiveActions;
        public int HubActiveActions
        {
            get
            {
                return _HubActiveActions;
            }
            set
            {
                if (value != _HubActiveActions)
                {
                    _HubActiveActions = value;
                    // This reads the property instead of the field. The value is the same because
                    // the field was assigned just above.
                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                        SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("HubName={0}, HubActiveActions={1:n0}", HubName, HubActiveActions), true, true);

                    OnPropertyChanged("HubActiveActions");
                }
            }
        }


        private int _HubActionsQueued;
        public int HubActionsQueued
        {
            get
            {
                return _HubActionsQueued;
            }
            set
            {
                if (value != _HubActionsQueued)
                {
                    _HubActionsQueued = value;
                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                        SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("HubName={0}, HubActionsQueued={1:n0}", HubName, _HubActionsQueued), true, true);

                    OnPropertyChanged("HubActionsQueued");
                }
            }
        }


        private int _HubLockCount;
        public int HubLockCount
        {
            get
            {
                return _HubLockCount;
            }
            set
            {
                // Lowering the count is a change too, so going from 3 to 2 also logs and notifies.
                if (value != _HubLockCount)
                {
                    _HubLockCount = value;
                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                        SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("HubName={0}, HubLockCount={1:n0}", HubName, _HubLockCount), true, true);

                    OnPropertyChanged("HubLockCount");
                }
            }
        }


        private int _HubSystemAlerts;
        public int HubSystemAlerts
        {
            get
            {
                return _HubSystemAlerts;
            }
            set
            {
                // Equal values are ignored here as well, so a repeated alert count raises nothing.
                if (value != _HubSystemAlerts)
                {
                    _HubSystemAlerts = value;

                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                        SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("HubName={0}, HubSystemAlerts={1:n0}", HubName, _HubSystemAlerts), true, true);

                    OnPropertyChanged("HubSystemAlerts");
                }
            }
        }

        private long _HubDestBytesQueued;
        public long HubDestBytesQueued
        {
            get
            {
                return _HubDestBytesQueued;
            }
            set
            {
                if (value != _HubDestBytesQueued)
                {
                    _HubDestBytesQueued = value;
                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                        SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("HubName={0}, HubDestBytesQueued={1:n0}", HubName, _HubDestBytesQueued), true, true);

                    // Two notifications are raised because HubDestBytesQueuedFormatted has no
                    // setter of its own. Without the second, a view bound to the formatted text
                    // would keep showing the old size.
                    OnPropertyChanged("HubDestBytesQueued");
                    OnPropertyChanged("HubDestBytesQueuedFormatted");
                }
            }
        }

        /// <summary>
        /// Computed on each read by passing the current byte count to SPI_FormatByteCount, so it
        /// never holds a stale cached string.
        /// </summary>
        public string HubDestBytesQueuedFormatted
        {
            get
            {
                return SPIBaseSource.cSPI.SPI_FormatByteCount(HubDestBytesQueued);
            }
        }        


        private int _HubActiveFolderScans;
        public int HubActiveFolderScans
        {
            get
            {
                return _HubActiveFolderScans;
            }
            set
            {
                // The setters for active folder scans and active state scans follow the same
                // guard, log and notify order as the queued counters above.
                if (value != _HubActiveFolderScans)
                {
                    _HubActiveFolderScans = value;

                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                        SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("HubName={0}, HubActiveFolderScans={1:n0}", HubName, _HubActiveFolderScans), true, true);

                    OnPropertyChanged("HubActiveFolderScans");
                }
            }
        }


        private int _HubActiveStateScans;
        public int HubActiveStateScans
        {
            get
            {
                return _HubActiveStateScans;
            }
            set
            {
                if (value != _HubActiveStateScans)
                {
                    _HubActiveStateScans = value;

                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                        SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("HubName={0}, HubActiveStateScans={1:n0}", HubName, _HubActiveStateScans), true, true);

                    // Only this property's name is raised; no derived property depends on this
                    // counter.
                    OnPropertyChanged("HubActiveStateScans");
                }
            }
        }
    }
}
