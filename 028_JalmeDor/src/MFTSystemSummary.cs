using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Text;

namespace JalmeDor
{
    /// <summary>
    /// The contract namespace must match the peers exactly. Otherwise the serializer treats the
    /// elements as foreign and leaves the members at zero.
    /// </summary>
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
    public class MFTSystemSummary : INotifyPropertyChanged
    {
        private Int32 _NumJobs;
        private Int32 _NumDisabledJobs;
        private Int32 _NumMachines;
        private Int32 _NumDisabledMachines;
        private Int32 _NumOfflineMachines;

        private Int32 _NumRootPaths;   
        private Int32 _NumDisabledRootPaths;
        private Int32 _NumOfflineRootPaths;

        private Int32 _UnresolvedAlerts;

        // Database Totals
        private Int64 _TotalFilesInDB;              
        private Int64 _TotalFoldersInDB;            
        private Int64 _TotalItemInstancesInDB;

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            // Copying the delegate to a local keeps a subscriber removed on another thread from
            // nulling it between the check and the call.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        /// <summary>
        /// The Order values set the element order on the wire. Peers built against this contract
        /// expect these numbers, so renumbering or reusing one breaks compatibility. The jump from
        /// 8 to 30 is allowed because only relative order counts.
        /// </summary>
        [DataMember(Order = 1)]
        public Int32 NumJobs
        {
            get { return this._NumJobs; }
            set
            {
                // The notification is raised only on a real change, so assigning the same count
                // again stays silent. During deserialization the setters run on an object with no
                // subscribers yet.
                if (this._NumJobs != value)
                {
                    this._NumJobs = value;
                    // The name is passed as a literal, which overrides CallerMemberName. A renamed
                    // property needs this string changed too, or bindings never refresh.
                    OnPropertyChanged("NumJobs");
                }
            }
        }

        [DataMember(Order = 2)]
        public Int32 NumDisabledJobs
        {
            get { return this._NumDisabledJobs; }
            set
            {
                if (this._NumDisabledJobs != value)
                {
                    this._NumDisabledJobs = value;
                    OnPropertyChanged("NumDisabledJobs");
                }
            }
        }

        [DataMember(Order = 3)]
        public Int32 NumMachines
        {
            get { return this._NumMachines; }
            set
            {
                if (this._NumMachines != value)
                {
                    this._NumMachines = value;
                    OnPropertyChanged("NumMachines");
                }
            }
        }

        [DataMember(Order = 4)]
        public Int32 NumDisabledMachines
        {
            get { return this._NumDisabledMachines; }
            set
            {
                if (this._NumDisabledMachines != value)
                {
                    this._NumDisabledMachines = value;
                    OnPropertyChanged("NumDisabledMachines");
                }
            }
        }

        [DataMember(Order = 5)]
        public Int32 NumOfflineMachines
        {
            get { return this._NumOfflineMachines; }
            set
            {
                if (this._NumOfflineMachines != value)
                {
                    this._NumOfflineMachines = value;
                    OnPropertyChanged("NumOfflineMachines");
                }
            }
        }

        [DataMember(Order = 6)]
        public Int32 NumRootPaths
        {
            get { return this._NumRootPaths; }
            set
            {
                if (this._NumRootPaths != value)
                {
                    this._NumRootPaths = value;
                    OnPropertyChanged("NumRootPaths");
                }
            }
        }

        [DataMember(Order = 7)]
        public Int32 NumDisabledRootPaths
        {
            get { return this._NumDisabledRootPaths; }
            set
            {
                if (this._NumDisabledRootPaths != value)
                {
                    this._NumDisabledRootPaths = value;
                    OnPropertyChanged("NumDisabledRootPaths");
                }
            }
        }

        [DataMember(Order = 8)]
        public Int32 NumOfflineRootPaths
        {
            get { return this._NumOfflineRootPaths; }
            set
            {
                if (this._NumOfflineRootPaths != value)
                {
                    this._NumOfflineRootPaths = value;
                    OnPropertyChanged("NumOfflineRootPaths");
                }
            }
        }

        [DataMember(Order = 30)]
        public Int32 UnresolvedAlerts
        {
            get { return this._UnresolvedAlerts; }
            set
            {
                if (this._UnresolvedAlerts != value)
                {
                    this._UnresolvedAlerts = value;
                    OnPropertyChanged("UnresolvedAlerts");
                }
            }
        }

        [DataMember(Order = 31)]
        public Int64 TotalFilesInDB
        {
            get { return this._TotalFilesInDB; }
            set
            {
                if (this._TotalFilesInDB != value)
                {
                    this._TotalFilesInDB = value;
                    OnPropertyChanged("TotalFilesInDB");
                }
            }
        }

        [DataMember(Order = 32)]
        public Int64 TotalFoldersInDB
        {
            get { return this._TotalFoldersInDB; }
            set
            {
                if (this._TotalFoldersInDB != value)
                {
                    this._TotalFoldersInDB = value;
                    OnPropertyChanged("TotalFoldersInDB");
                }
            }
        }

        [DataMember(Order = 33)]
        public Int64 TotalItemInstancesInDB
        {
            get { return this._TotalItemInstancesInDB; }
            set
            {
                if (this._TotalItemInstancesInDB != value)
                {
                    this._TotalItemInstancesInDB = value;
                    OnPropertyChanged("TotalItemInstancesInDB");
                }
            }
        }

        /// <summary>
        /// Hand-maintained total: 9 Int32 fields at 4 bytes give 36, plus 24, so 60. It does not
        /// follow the fields automatically, so adding or removing a field means editing this by
        /// hand. It is not the serialized size.
        /// </summary>
        public Int32 ClassSize {
            get {
                return ((9 * sizeof(Int32)) +
                        24);
            }
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(4096);
            // n0 uses the current culture's grouping with no decimals, so 1234567 prints as
            // "1,234,567" under en-US.
            sb.AppendFormat("MFTSystemSummary NumJobs={0:n0}", this.NumJobs);
            sb.AppendFormat(", NumDisabledJobs={0:n0}", this.NumDisabledJobs);
            sb.Append(Environment.NewLine);

            sb.AppendFormat("    NumMachines={0:n0}", this.NumMachines);
            sb.AppendFormat(", NumDisabledMachines={0:n0}", this.NumDisabledMachines);
            sb.AppendFormat(", NumOfflineMachines={0:n0}", this.NumOfflineMachines);
            sb.Append(Environment.NewLine);

            sb.AppendFormat("    NumRootPaths={0:n0}", this.NumRootPaths);
            sb.AppendFormat(", NumDisabledRootPaths={0:n0}", this.NumDisabledRootPaths);
            sb.AppendFormat(", NumOfflineRootPaths={0:n0}", this.NumOfflineRootPaths);
            sb.Append(Environment.NewLine);

            sb.AppendFormat("    UnresolvedAlerts={0:n0}", this.UnresolvedAlerts);
            sb.AppendFormat(", TotalFilesInDB={0:n0}", this.TotalFilesInDB);
            sb.AppendFormat(", TotalItemInstancesInDB={0:n0}", this.TotalItemInstancesInDB);
            // Folders are printed after item instances, unlike the Order sequence. The last line
            // has no trailing newline.
            sb.AppendFormat(", TotalFoldersInDB={0:n0}", this.TotalFoldersInDB);

            return sb.ToString();
        }
    }
}
