using LandaRia;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Text;


/// *********************************************************************************      
/// <summary>
///     WCF Serializable Class for Windows Service MELRADEXFileIOHubWinService
///     This WCF .NET Service Class is not a static library       
/// </summary>
/// *********************************************************************************

namespace JalmeDor
{


    #region Class HubStatistic

    /// <summary>
    /// The data contract namespace and member names form the wire contract with the hub service, so
    /// both sides must keep them identical or deserialization silently leaves members at their
    /// defaults.
    /// </summary>
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
    public class HubStatistic : INotifyPropertyChanged
    {
        #region Public INotifyPropertyChanged Interface methods/functions

        // Declare the PropertyChanged event
        public event PropertyChangedEventHandler PropertyChanged;
        // NOTE: The [CallerMemberName] argument sends the caller method/properter argument from the caller
        // without it we have to pass the property as _PropertyName
        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            // Call the PropertyChanged Event
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        #endregion Public INotifyPropertyChanged Interface methods/functions


        #region Private Declarations

        /// <summary>
        /// An unset snapshot carries the base library's zero date instead of default(DateTime).
        /// </summary>
        private DateTime _TimeStamp = SPIBase.DBDateZero;
        private string _HubName;
        private long _HubQueuedFolderScans;
        private long _HubQueuedStateScans;
        private int _HubActiveActions;
        private int _HubActionsQueued;
        private int _HubLockCount;
        private int _HubSystemAlerts;
        private long _HubDestBytesQueued;
        private int _HubActiveFolderScans;
        private int _HubActiveStateScans;
        private float _HubMachineCPUPercent;
        private int _HubNumActions;
        private int _HubNumCopies;
        private long _HubNumBytesCopied;
        private long _HubNumBytesTransmitted;

        #endregion


        #region  Public Properties


        /// <summary>
        /// Order values set the serialized element sequence, so renumbering a member changes the
        /// wire layout the other side expects.
        /// </summary>
        [DataMember(Order = 1)]
        public DateTime TimeStamp
        {
            get { return _TimeStamp; }
            // Every setter raises PropertyChanged only when the value actually differs, so
            // reassigning the same value never redraws bound controls.
            set
            {
                if (this._TimeStamp != value)
                {
                    this._TimeStamp = value;
                    // Names are passed as literal strings, so renaming a property means updating
                    // its string or bindings stop refreshing.
                    OnPropertyChanged("TimeStamp");
                    // Support for custom return LocalTimeStamp property
                    OnPropertyChanged("LocalTimeStamp");
                }
            }
        }

        /// <summary>
        /// Not a data member, so it is never serialized and is recomputed from TimeStamp on each
        /// read; the TimeStamp setter raises its change notice.
        /// </summary>
        public DateTime LocalTimeStamp
        {
            // A Local-kind value is returned unchanged, while Unspecified is treated as UTC and
            // shifted.
            get { return TimeStamp.ToLocalTime(); }
        }

        [DataMember(Order = 2)]
        public string HubName
        {
            get { return _HubName; }
            set
            {
                // Null and empty compare as equal, so switching between them neither stores the
                // new value nor notifies.
                if ((this._HubName ?? "") != (value ?? ""))
                {
                    this._HubName = value;
                    OnPropertyChanged("HubName");
                }
            }
        }

        [DataMember(Order = 3)]
        public long HubQueuedFolderScans
        {
            get { return _HubQueuedFolderScans; }
            set
            {
                if (this._HubQueuedFolderScans != value)
                {
                    this._HubQueuedFolderScans = value;
                    OnPropertyChanged("HubQueuedFolderScans");
                }
            }
        }

        [DataMember(Order = 4)]
        public long HubQueuedStateScans
        {
            get { return _HubQueuedStateScans; }
            set
            {
                if (this._HubQueuedStateScans != value)
                {
                    this._HubQueuedStateScans = value;
                    OnPropertyChanged("HubQueuedStateScans");
                }
            }
        }

        [DataMember(Order = 5)]
        public int HubActiveActions
        {
            get { return _HubActiveActions; }
            set
            {
                if (this._HubActiveActions != value)
                {
                    this._HubActiveActions = value;
                    OnPropertyChanged("HubActiveActions");
                }
            }
        }

        [DataMember(Order = 6)]
        public int HubActionsQueued
        {
            get { return _HubActionsQueued; }
            set
            {
                if (this._HubActionsQueued != value)
                {
                    this._HubActionsQueued = value;
                    OnPropertyChanged("HubActionsQueued");
                }
            }
        }

        [DataMember(Order = 7)]
        public int HubLockCount
        {
            get { return _HubLockCount; }
            set
            {
                if (this._HubLockCount != value)
                {
                    this._HubLockCount = value;
                    OnPropertyChanged("HubLockCount");
                }
            }
        }

        [DataMember(Order = 8)]
        public int HubSystemAlerts
        {
            get { return _HubSystemAlerts; }
            set
            {
                if (this._HubSystemAlerts != value)
                {
                    this._HubSystemAlerts = value;
                    OnPropertyChanged("HubSystemAlerts");
                }
            }
        }

        [DataMember(Order = 9)]
        public long HubDestBytesQueued
        {
            get { return _HubDestBytesQueued; }
            set
            {
                if (this._HubDestBytesQueued != value)
                {
                    this._HubDestBytesQueued = value;
                    // The megabyte property has no setter, so its change notice must be raised
                    // here alongside the byte count.
                    OnPropertyChanged("HubDestBytesQueued");
                    // Support for custom return HubDestMBQueued property
                    OnPropertyChanged("HubDestMBQueued");
                }
            }
        }

        /// <summary>
        /// Binary megabytes, computed on read and not serialized: 5,242,880 bytes gives 5.0. The
        /// 1024.0 keeps the division floating-point; integer division would drop the fraction.
        /// </summary>
        public double HubDestMBQueued
        {
            get { return _HubDestBytesQueued / (1024.0 * 1024); }
        }


        [DataMember(Order = 11)]
        public int HubActiveFolderScans
        {
            get { return _HubActiveFolderScans; }
            set
            {
                if (this._HubActiveFolderScans != value)
                {
                    this._HubActiveFolderScans = value;
                    OnPropertyChanged("HubActiveFolderScans");
                }
            }
        }

        [DataMember(Order = 12)]
        public int HubActiveStateScans
        {
            get { return _HubActiveStateScans; }
            set
            {
                if (this._HubActiveStateScans != value)
                {
                    this._HubActiveStateScans = value;
                    OnPropertyChanged("HubActiveStateScans");
                }
            }
        }

        [DataMember(Order = 13)]
        public float HubMachineCPUPercent
        {
            get { return _HubMachineCPUPercent; }
            set
            {
                // Exact float comparison: NaN never equals itself, so assigning NaN raises a
                // notice every time.
                if (this._HubMachineCPUPercent != value)
                {
                    this._HubMachineCPUPercent = value;
                    OnPropertyChanged("HubMachineCPUPercent");
                }
            }
        }

        [DataMember(Order = 14)]
        public int HubNumActions
        {
            get { return _HubNumActions; }
            set
            {
                if (this._HubNumActions != value)
                {
                    this._HubNumActions = value;
                    OnPropertyChanged("HubNumActions");
                }
            }
        }

        [DataMember(Order = 15)]
        public int HubNumCopies
        {
            get { return _HubNumCopies; }
            set
            {
                if (this._HubNumCopies != value)
                {
                    this._HubNumCopies = value;
                    OnPropertyChanged("HubNumCopies");
                }
            }
        }

        [DataMember(Order = 16)]
        public long HubNumBytesCopied
        {
            get { return _HubNumBytesCopied; }
            set
            {
                if (this._HubNumBytesCopied != value)
                {
                    this._HubNumBytesCopied = value;
                    OnPropertyChanged("HubNumBytesCopied");
                    // Support for custom return HubNumMBCopied property
                    OnPropertyChanged("HubNumMBCopied");

                }
            }
        }

        public double HubNumMBCopied
        {
            get { return _HubNumBytesCopied / (1024.0 * 1024); }
        }

        [DataMember(Order = 17)]
        public long HubNumBytesTransmitted
        {
            get { return _HubNumBytesTransmitted; }
            set
            {
                if (this._HubNumBytesTransmitted != value)
                {
                    this._HubNumBytesTransmitted = value;
                    OnPropertyChanged("HubNumBytesTransmitted");
                    // Support for custom return HubNumMBTransmitted property
                    OnPropertyChanged("HubNumMBTransmitted");

                }
            }
        }

        public double HubNumMBTransmitted
        {
            get { return _HubNumBytesTransmitted / (1024.0 * 1024); }
        }

        #endregion

        // Class Constructor
        public HubStatistic()
        { }

        public override string ToString()
        {
            // Initial capacity only; the builder grows if the summary runs longer.
            const int maxsize = 1024 * 4;     // sboFullMessage ~2K
            System.Text.StringBuilder sboFullMessage = new System.Text.StringBuilder(maxsize);

            sboFullMessage.AppendFormat("HubStatistic HubName={0}", this.HubName);
            sboFullMessage.AppendFormat(", TimeStamp.ToLocalTime={0:yyyy-MM-dd HH:mm:ss}", this.TimeStamp.ToLocalTime());
            // The n0 format uses the current culture's digit grouping, so output differs between
            // machines.
            sboFullMessage.AppendFormat(", HubActiveActions={0:n0}", this.HubActiveActions);
            sboFullMessage.AppendFormat(", HubActiveFolderScans={0:n0}", this.HubActiveFolderScans);
            sboFullMessage.AppendFormat(", HubActiveStateScans={0:n0}", this.HubActiveStateScans);

            sboFullMessage.Append(Environment.NewLine);
            sboFullMessage.AppendFormat("    HubActionsQueued={0:n0}", this.HubActionsQueued);
            sboFullMessage.AppendFormat(", HubQueuedFolderScans={0:n0}", this.HubQueuedFolderScans);
            sboFullMessage.AppendFormat(", HubQueuedStateScans={0:n0}", this.HubQueuedStateScans);

            sboFullMessage.Append(Environment.NewLine);
            sboFullMessage.AppendFormat("    HubDestBytesQueued={0:n0}", this.HubDestBytesQueued);
            sboFullMessage.AppendFormat(", HubLockCount={0:n0}", this.HubLockCount);
            sboFullMessage.AppendFormat(", HubSystemAlerts={0:n0}", this.HubSystemAlerts);
            // P1 multiplies by 100, so 0.253 prints as 25.3 %.
            sboFullMessage.AppendFormat(", HubMachineCPUPercent={0:P1}", this.HubMachineCPUPercent);

            sboFullMessage.Append(Environment.NewLine);
            sboFullMessage.AppendFormat("    HubNumBytesCopied={0:n0}", this.HubNumBytesCopied);
            sboFullMessage.AppendFormat(", HubNumBytesTransmitted={0:n0}", this.HubNumBytesTransmitted);
            sboFullMessage.AppendFormat(", HubNumCopies={0:n0}", this.HubNumCopies);
            sboFullMessage.AppendFormat(", HubNumActions={0:n0}", this.HubNumActions);

            return sboFullMessage.ToString();
        }

        /// <summary>
        /// A rough estimate, not a measurement: a fixed 104 bytes plus 4 and the UTF-8 byte count
        /// of HubName. For "Hub01" that is 104 + 4 + 5 = 113; a null or empty name adds nothing.
        /// </summary>
        public int ClassSize
        {
            get
            {
                int nClassSize = 0;

                // Compute Memory Size
                nClassSize += (32 + 16 + 48 + 8);
                if (!String.IsNullOrEmpty(this.HubName))
                {
                    System.Text.UTF8Encoding enc = new System.Text.UTF8Encoding();
                    // Counts encoded bytes rather than characters, so a non-ASCII character such
                    // as "é" adds 2.
                    nClassSize += 4 + enc.GetByteCount(this.HubName);
                }

                return nClassSize;
            }
        }


    }
    #endregion
}  // namespace
