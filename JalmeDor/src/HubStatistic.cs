/*
 * Holds one snapshot of hub counters (queues, active work, locks, alerts, byte totals and CPU)
 * that travels by data contract and can be bound to a UI through INotifyPropertyChanged. Every
 * setter compares the new value with the stored one and raises PropertyChanged only on a real
 * change, so repeated identical updates stay silent. Setters of source values also raise the event
 * for the read-only values derived from them, LocalTimeStamp and the MB figures. ToString renders
 * a four-line summary, and ClassSize estimates a byte size.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Text;
using LandaRia;

namespace JalmeDor
{
	[DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
	public class HubStatistic
		: INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;
		/// <summary>
		/// CallerMemberName fills in the caller's member name when no name is passed, and the
		/// null-conditional call does nothing when no handler is attached.
		/// </summary>
		protected void OnPropertyChanged([CallerMemberName] string name = null)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
		}

		[DataMember(Order = 1)]
		public DateTime TimeStamp {
			get { return _TimeStamp; }
			set {
				if (_TimeStamp != value) {
					_TimeStamp = value;
					OnPropertyChanged(nameof(TimeStamp));
					// LocalTimeStamp is computed from TimeStamp, so its listeners must be told as
					// well.
					OnPropertyChanged(nameof(LocalTimeStamp));
				}
			}
		}
		/// <summary>
		/// Starts at SPIBase.DBDateZero rather than at default(DateTime).
		/// </summary>
		DateTime _TimeStamp = SPIBase.DBDateZero;

		/// <summary>
		/// ToLocalTime converts from UTC for the Utc and Unspecified kinds and returns Local values
		/// unchanged.
		/// </summary>
		public DateTime LocalTimeStamp { get { return TimeStamp.ToLocalTime(); } }

		[DataMember(Order = 2)]
		public string HubName {
			get { return _HubName; }
			set {
				// Null and empty names count as equal, so changing null to "" neither raises the
				// event nor stores the new value.
				if ((_HubName ?? "") != (value ?? "")) {
					_HubName = value;
					OnPropertyChanged(nameof(HubName));
				}
			}
		}
		string _HubName;

		[DataMember(Order = 3)]
		public long HubQueuedFolderScans {
			get { return _HubQueuedFolderScans; }
			set {
				if (_HubQueuedFolderScans != value) {
					_HubQueuedFolderScans = value;
					OnPropertyChanged(nameof(HubQueuedFolderScans));
				}
			}
		}
		long _HubQueuedFolderScans;

		[DataMember(Order = 4)]
		public long HubQueuedStateScans {
			get { return _HubQueuedStateScans; }
			set {
				if (_HubQueuedStateScans != value) {
					_HubQueuedStateScans = value;
					OnPropertyChanged(nameof(HubQueuedStateScans));
				}
			}
		}
		long _HubQueuedStateScans;

		[DataMember(Order = 5)]
		public int HubActiveActions {
			get { return _HubActiveActions; }
			set {
				if (_HubActiveActions != value) {
					_HubActiveActions = value;
					OnPropertyChanged(nameof(HubActiveActions));
				}
			}
		}
		int _HubActiveActions;

		[DataMember(Order = 6)]
		public int HubActionsQueued {
			get { return _HubActionsQueued; }
			set {
				if (_HubActionsQueued != value) {
					_HubActionsQueued = value;
					OnPropertyChanged(nameof(HubActionsQueued));
				}
			}
		}
		int _HubActionsQueued;

		[DataMember(Order = 7)]
		public int HubLockCount {
			get { return _HubLockCount; }
			set {
				if (_HubLockCount != value) {
					_HubLockCount = value;
					OnPropertyChanged(nameof(HubLockCount));
				}
			}
		}
		int _HubLockCount;

		[DataMember(Order = 8)]
		public int HubSystemAlerts {
			get { return _HubSystemAlerts; }
			set {
				if (_HubSystemAlerts != value) {
					_HubSystemAlerts = value;
					OnPropertyChanged(nameof(HubSystemAlerts));
				}
			}
		}
		int _HubSystemAlerts;

		[DataMember(Order = 9)]
		public long HubDestBytesQueued {
			get { return _HubDestBytesQueued; }
			set {
				if (_HubDestBytesQueued != value) {
					_HubDestBytesQueued = value;
					OnPropertyChanged(nameof(HubDestBytesQueued));
					// HubDestMBQueued has no setter, so it is announced whenever its source
					// changes.
					OnPropertyChanged(nameof(HubDestMBQueued));
				}
			}
		}
		long _HubDestBytesQueued;

		/// <summary>
		/// The long is divided by the int 1,048,576 in integer arithmetic before it widens to
		/// double, so 3,670,016 bytes yield 3 and 3,145,727 bytes yield 2.
		/// </summary>
		public double HubDestMBQueued { get { return _HubDestBytesQueued / (1024 * 1024); } }

		[DataMember(Order = 11)]
		public int HubActiveFolderScans {
			get { return _HubActiveFolderScans; }
			set {
				if (_HubActiveFolderScans != value) {
					_HubActiveFolderScans = value;
					OnPropertyChanged(nameof(HubActiveFolderScans));
				}
			}
		}
		int _HubActiveFolderScans;

		[DataMember(Order = 12)]
		public int HubActiveStateScans {
			get { return _HubActiveStateScans; }
			set {
				if (_HubActiveStateScans != value) {
					_HubActiveStateScans = value;
					OnPropertyChanged(nameof(HubActiveStateScans));
				}
			}
		}
		int _HubActiveStateScans;

		[DataMember(Order = 13)]
		public float HubMachineCPUPercent {
			get { return _HubMachineCPUPercent; }
			set {
				// NaN never equals itself as a float, so assigning NaN raises the event every
				// time, even when NaN is already stored.
				if (_HubMachineCPUPercent != value) {
					_HubMachineCPUPercent = value;
					OnPropertyChanged(nameof(HubMachineCPUPercent));
				}
			}
		}
		float _HubMachineCPUPercent;

		[DataMember(Order = 14)]
		public int HubNumActions {
			get { return _HubNumActions; }
			set {
				if (_HubNumActions != value) {
					_HubNumActions = value;
					OnPropertyChanged(nameof(HubNumActions));
				}
			}
		}
		int _HubNumActions;

		[DataMember(Order = 15)]
		public int HubNumCopies {
			get { return _HubNumCopies; }
			set {
				if (_HubNumCopies != value) {
					_HubNumCopies = value;
					OnPropertyChanged(nameof(HubNumCopies));
				}
			}
		}
		int _HubNumCopies;

		[DataMember(Order = 16)]
		public long HubNumBytesCopied {
			get { return _HubNumBytesCopied; }
			set {
				if (_HubNumBytesCopied != value) {
					_HubNumBytesCopied = value;
					OnPropertyChanged(nameof(HubNumBytesCopied));
					// HubNumMBCopied derives from this field, hence the second notification.
					OnPropertyChanged(nameof(HubNumMBCopied));
				}
			}
		}
		long _HubNumBytesCopied;

		/// <summary>
		/// Uses the same whole-mebibyte integer division as HubDestMBQueued.
		/// </summary>
		public double HubNumMBCopied { get { return _HubNumBytesCopied / (1024 * 1024); } }

		[DataMember(Order = 17)]
		public long HubNumBytesTransmitted {
			get { return _HubNumBytesTransmitted; }
			set {
				if (_HubNumBytesTransmitted != value) {
					_HubNumBytesTransmitted = value;
					OnPropertyChanged(nameof(HubNumBytesTransmitted));
					OnPropertyChanged(nameof(HubNumMBTransmitted));
				}
			}
		}
		long _HubNumBytesTransmitted;

		public double HubNumMBTransmitted { get { return _HubNumBytesTransmitted / (1024 * 1024); } }

		public override string ToString()
		{
			StringBuilder sb = new StringBuilder(4096);
			sb.AppendFormat("HubStatistic HubName={0}", HubName);
			sb.AppendFormat(", TimeStamp.ToLocalTime={0:yyyy-MM-dd HH:mm:ss}",TimeStamp.ToLocalTime());
			// n0 groups thousands by the current culture and shows no decimals, so 1234567 prints
			// as 1,234,567 under en-US.
			sb.AppendFormat(", HubActiveActions={0:n0}", HubActiveActions);
			sb.AppendFormat(", HubActiveFolderScans={0:n0}", HubActiveFolderScans);
			sb.AppendFormat(", HubActiveStateScans={0:n0}", HubActiveStateScans);
			sb.Append(Environment.NewLine);                  sb.Append("    ");
			sb.AppendFormat("HubActionsQueued={0:n0}", HubActionsQueued);
			sb.AppendFormat(", HubQueuedFolderScans={0:n0}", HubQueuedFolderScans);
			sb.AppendFormat(", HubQueuedStateScans={0:n0}", HubQueuedStateScans);
			sb.Append(Environment.NewLine);                  sb.Append("    ");
			sb.AppendFormat("HubDestBytesQueued={0:n0}", HubDestBytesQueued);
			sb.AppendFormat(", HubLockCount={0:n0}", HubLockCount);
			sb.AppendFormat(", HubSystemAlerts={0:n0}", HubSystemAlerts);
			// P1 multiplies by 100 and keeps one decimal, so a stored 0.253 prints as 25.3 %, with
			// spacing that depends on the culture.
			sb.AppendFormat(", HubMachineCPUPercent={0:P1}", HubMachineCPUPercent);
			sb.Append(Environment.NewLine);                  sb.Append("    ");
			sb.AppendFormat("HubNumBytesCopied={0:n0}", HubNumBytesCopied);
			sb.AppendFormat(", HubNumBytesTransmitted={0:n0}", HubNumBytesTransmitted);
			sb.AppendFormat(", HubNumCopies={0:n0}", HubNumCopies);
			sb.AppendFormat(", HubNumActions={0:n0}", HubNumActions);
			return sb.ToString();
		}

		public int ClassSize
		{
			get
			{
				int s = 0;
				// The fixed part is 32 + 16 + 48 + 8 = 104 bytes, whatever the values are.
				s = 4 * 8;
				s += 2 * 8;
				s += 6 * 8;      // 48
				s += 1 * 8;
				// The name adds 4 plus its UTF-8 byte count only when it is non-empty; HubName
				// "HubA" gives 104 + 4 + 4 = 112.
				if(!String.IsNullOrEmpty(HubName))
				{
					UTF8Encoding enc = new UTF8Encoding();
					s += 4 + enc.GetByteCount(HubName);
				}
				return s;
			}
		}

		/// <summary>
		/// Members keep their field initializers, so TimeStamp starts at DBDateZero, HubName at
		/// null and every counter at zero.
		/// </summary>
		public HubStatistic()
		{}
	}
}
