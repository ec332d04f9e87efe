/*
 * Carries system-wide counts of jobs, machines, root paths and unresolved alerts, plus database
 * totals, and tells data-bound listeners when any of them changes. Every property follows one
 * pattern: a private backing field, a data contract Order, and a setter that stores the value and
 * raises PropertyChanged only when the value differs from the stored one. ClassSize returns a
 * fixed estimate. ToString lays the counts out over four lines for logging.
 */
using System;
using System.Runtime.Serialization;
using System.Text;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace JalmeDor
    {
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
    public class MFTSystemSummary : INotifyPropertyChanged
        {
        /// <summary>
        /// Null until something subscribes; OnPropertyChanged checks for that before invoking it.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills name with the calling property's name, so each setter calls this
        /// with no argument and listeners receive, for example, "NumJobs".
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string name = null)
            {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            }

        /// <summary>
        /// Backing fields are written only by their setters; writing a field directly would skip
        /// the change notification.
        /// </summary>
        private int _NumJobs;
        [DataMember(Order = 1)]
        public int NumJobs
            {
            get { return _NumJobs; }
            set {
                    // Comparing first means assigning the same value again raises no event, so
                    // listeners see only real changes.
                    if (_NumJobs != value)
                        {
                        _NumJobs = value;
                        OnPropertyChanged();
                        }
                }
            }

        private int _NumDisabledJobs;
        [DataMember(Order = 2)]
        public int NumDisabledJobs
            {
            get { return _NumDisabledJobs; }
            set
                {
                if (_NumDisabledJobs != value)
                    {
                    _NumDisabledJobs = value;
                    OnPropertyChanged();
                    }
                }
            }

        private int _NumMachines;
        /// <summary>
        /// Machines are counted three ways: total, disabled and offline. Nothing in this class ties
        /// the three together, so each must be set on its own.
        /// </summary>
        [DataMember(Order = 3)]
        public int NumMachines
            {
            get { return _NumMachines; }
            set
                {
                if (_NumMachines != value)
                    {
                    _NumMachines = value;
                    OnPropertyChanged();
                    }
                }
            }

        private int _NumDisabledMachines;
        [DataMember(Order = 4)]
        public int NumDisabledMachines
            {
            get { return _NumDisabledMachines; }
            set
                {
                if (_NumDisabledMachines != value)
                    {
                    _NumDisabledMachines = value;
                    OnPropertyChanged();
                    }
                }
            }

        private int _NumOfflineMachines;
        [DataMember(Order = 5)]
        public int NumOfflineMachines
            {
            get { return _NumOfflineMachines; }
            set
                {
                if (_NumOfflineMachines != value)
                    {
                    _NumOfflineMachines = value;
                    OnPropertyChanged();
                    }
                }
            }

        private int _NumRootPaths;
        /// <summary>
        /// Root paths follow the same three-way split as machines, with the same rule that each
        /// count is set independently.
        /// </summary>
        [DataMember(Order = 6)]
        public int NumRootPaths
            {
            get { return _NumRootPaths; }
            set
                {
                if (_NumRootPaths != value)
                    {
                    _NumRootPaths = value;
                    OnPropertyChanged();
                    }
                }
            }

        private int _NumDisabledRootPaths;
        [DataMember(Order = 7)]
        public int NumDisabledRootPaths
            {
            get { return _NumDisabledRootPaths; }
            set { 
                    if (_NumDisabledRootPaths != value)
                        {
                        _NumDisabledRootPaths = value;
                        OnPropertyChanged();
                        }
                }
            }

        private int _NumOfflineRootPaths;
        [DataMember(Order = 8)]
        public int NumOfflineRootPaths
            {
            get { return _NumOfflineRootPaths; }
            set
                {
                if (_NumOfflineRootPaths != value)
                    {
                    _NumOfflineRootPaths = value;
                    OnPropertyChanged();
                    }
                }
            }

        private int _UnresolvedAlerts;
        /// <summary>
        /// Order jumps from 8 to 30. The serializer arranges members by Order, so this member and
        /// the three totals come after the root-path counts, and numbers 9 to 29 remain free for
        /// members placed between them.
        /// </summary>
        [DataMember(Order = 30)]
        public int UnresolvedAlerts
            {
            get { return _UnresolvedAlerts; }
            set
                {
                if (_UnresolvedAlerts != value)
                    {
                    _UnresolvedAlerts = value;
                    OnPropertyChanged();
                    }
                }
            }

        /// <summary>
        /// The database totals use long, unlike the int counts above, so they can hold values past
        /// 2,147,483,647.
        /// </summary>
        private long _TotalFilesInDB;
        [DataMember(Order = 31)]
        public long TotalFilesInDB
            {
            get { return _TotalFilesInDB; }
            set
                {
                if (_TotalFilesInDB != value)
                    {
                    _TotalFilesInDB = value;
                    OnPropertyChanged();
                    }
                }
            }

        private long _TotalFoldersInDB;
        [DataMember(Order = 32)]
        public long TotalFoldersInDB
            {
            get { return _TotalFoldersInDB; }
            set
                {
                if (_TotalFoldersInDB != value)
                    {
                    _TotalFoldersInDB = value;
                    OnPropertyChanged();
                    }
                }
            }

        private long _TotalItemInstancesInDB;
        [DataMember(Order = 33)]
        public long TotalItemInstancesInDB
            {
            get { return _TotalItemInstancesInDB; }
            set
                {
                if (_TotalItemInstancesInDB != value)
                    {
                    _TotalItemInstancesInDB = value;
                    OnPropertyChanged();
                    }
                }
            }

        /// <summary>
        /// Returns 60 on every read (8 + 28 + 24), whatever the counts hold.
        /// </summary>
        public int ClassSize
            {
            get
                {
                return (0
                        + 8 + 28 // This class size, not including references.
                        + 24);   // Sum of the above references, which will be null in here.
                }
            }

        public override string ToString()
            {
            // Builds four lines: jobs; then machines; then root paths; then alerts with the
            // database totals. The n0 format groups digits by the current culture, so 1234567
            // becomes 1,234,567 where a comma is the separator.
            StringBuilder SB = new StringBuilder(4096);
            SB.AppendFormat("MFTSystemSummary NumJobs={0:n0}", NumJobs);
            SB.AppendFormat(", NumDisabledJobs={0:n0}", NumDisabledJobs);

            SB.Append(Environment.NewLine);
            SB.AppendFormat("    NumMachines={0:n0}", NumMachines);
            SB.AppendFormat(", NumDisabledMachines={0:n0}", NumDisabledMachines);
            SB.AppendFormat(", NumOfflineMachines={0:n0}", NumOfflineMachines);

            SB.Append(Environment.NewLine);
            SB.AppendFormat("    NumRootPaths={0:n0}", NumRootPaths);
            SB.AppendFormat(", NumDisabledRootPaths={0:n0}", NumDisabledRootPaths);
            SB.AppendFormat(", NumOfflineRootPaths={0:n0}", NumOfflineRootPaths);

            SB.Append(Environment.NewLine);
            SB.AppendFormat("    UnresolvedAlerts={0:n0}", UnresolvedAlerts);
            SB.AppendFormat(", TotalFilesInDB={0:n0}", TotalFilesInDB);
            // Item instances are printed before folders here, unlike their declaration order.
            SB.AppendFormat(", TotalItemInstancesInDB={0:n0}", TotalItemInstancesInDB);
            SB.AppendFormat(", TotalFoldersInDB={0:n0}", TotalFoldersInDB);

            return SB.ToString();
            }
        }
    }
