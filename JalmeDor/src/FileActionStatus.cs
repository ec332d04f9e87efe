/*
 * Carries the serializable progress record of one queued or running file action, with sizes, byte
 * counts, start and last-check times, flags and the source and destination roots.
 * FileActionTypeDisplay turns the action and flags into a readable label, ToString writes a
 * multi-line log entry, and ClassSize estimates the record's byte size once and then caches it.
 * Both date setters strip the DateTimeKind, and the constructor sets its default dates through
 * them. Clone is shallow, so a clone shares the DestRoots array with its source and keeps any
 * cached size.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using LandaRia;
using SPIStdEnumLib;

namespace JalmeDor
{
	/// <summary>
	/// Information about file copy activity currently in process or queued for completion at some later time.
	/// </summary>
	[DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
	public class FileActionStatus
	{
		/// <summary>
		/// Flags combine bitwise, so several may be set at once; FileActionTypeDisplay reads only
		/// SQLBackupDb, SQLBackupCopy, SQLRestore, SQLVerifyBackup and IsFolder.
		/// </summary>
		[Flags]public enum FileActionFlags : int
		{
			None = 0x0,
			AllDestsReplaces = 0x01,
			AllDestsAdds = 0x02,
			SQLBackupDb = 0x04,
			SQLBackupCopy = 0x08,
			SQLRestore = 0x10,
			SQLVerifyBackup = 0x20,
			DeltaStatus = 0x40,
			IncompleteCopyProgress = 0x80,
			IsFolder = 0x100,
			VSSOpenInProgress = 0x200,
			DelayedCopyReturn = 0x400,
			DeltaCopyRequested = 0x800,
			DeltaSourceSignaturePreparing = 0x1000,
			GetAgain = 0x2000,
			SubFileErr = 0x4000,
		}

		[DataMember(Order = 1)]
		public FileTaskRequest.ActionRequests FileAction { get; set; }

		public string FileActionTypeDisplay
		{
			get
			{
				string l = null;
				l = "";

				// For an SQL backup action the first matching SQL flag in this order wins, so
				// SQLBackupDb set together with SQLRestore yields "Backup SQL Database".
				if (FileAction == FileTaskRequest.ActionRequests.SQLBackupDb)
				{
					if ((Flags & FileActionFlags.SQLBackupDb) != 0)
						l = "Backup SQL Database";
					else if ((Flags & FileActionFlags.SQLBackupCopy) != 0)
						l = "Copy SQL Backup";
					else if ((Flags & FileActionFlags.SQLRestore) != 0)
						l = "Restore SQL Database";
					else if ((Flags & FileActionFlags.SQLVerifyBackup) != 0)
						l = "Verifying SQL backup file";
				}

				// Reached for every non-SQL action, and also for an SQL backup action with none of
				// the four SQL flags, which then falls to the default case and shows the enum
				// name.
				if ((l ?? string.Empty).Length == 0)
				{
					switch (FileAction)
					{
						case FileTaskRequest.ActionRequests.Alter:
							{
								l = "Alter";
								break;
							}

						case FileTaskRequest.ActionRequests.ArchiveAdd:
							{
								l = "Archive Folder";
								break;
							}

						case FileTaskRequest.ActionRequests.ArchiveAlter:
							{
								l = "Archive Alter";
								break;
							}

						case FileTaskRequest.ActionRequests.ArchiveDelete:
							{
								l = "Archive Delete";
								break;
							}

						case FileTaskRequest.ActionRequests.Compare:
							{
								l = "Compare";
								break;
							}

						case FileTaskRequest.ActionRequests.Copy:
							{
								// IsFolder changes only the Copy, Delete and Rename labels; Alter,
								// Move, Compare and the archive actions ignore it.
								if ((Flags & FileActionFlags.IsFolder) != 0)
									l = "Add Folder";
								else
									l = "Copy";
								break;
							}

						case FileTaskRequest.ActionRequests.Delete:
							{
								if ((Flags & FileActionFlags.IsFolder) != 0)
									l = "Delete Folder";
								else
									l = "Delete";
								break;
							}

						case FileTaskRequest.ActionRequests.Move:
							{
								l = "Move";
								break;
							}

						case FileTaskRequest.ActionRequests.Rename:
							{
								if ((Flags & FileActionFlags.IsFolder) != 0)
									l = "Rename Folder";
								else
									l = "Rename";
								break;
							}

						default:
							{
								l = FileAction.ToString();
								break;
							}
					}
				}

				return l;
			}
		}

		[DataMember(Order = 2)]
		public string SubFolder { get; set; }

		[DataMember(Order = 3)]
		public string SourceRoot { get; set; }

		[DataMember(Order = 4)]
		public string[] DestRoots { get; set; }

		[DataMember(Order = 5)]
		public string FileName { get; set; }

		private DateTime _StartTime;
		[DataMember(Order = 6)]
		public DateTime StartTime
		{
			get { return _StartTime; }
            // SpecifyKind keeps the ticks and drops the Kind, so a UTC 10:00 value is stored as an
            // unspecified 10:00 with no conversion to local time.
            set { _StartTime = DateTime.SpecifyKind(value, DateTimeKind.Unspecified); }
		}

		[DataMember(Order = 7)]
		public long FileSize { get; set; }

		[DataMember(Order = 8)]
		public long BytesCopied { get; set; }

		[DataMember(Order = 9)]
		public long BytesTransmitted { get; set; }

		[DataMember(Order = 10)]
		public FileActionFlags Flags { get; set; }

		[DataMember(Order = 11)]
		public Guid RequestId { get; set; }

		private DateTime _LastActionActivityCheck;
		[DataMember(Order = 12)]
		public DateTime LastActionActivityCheck
		{
			get { return _LastActionActivityCheck; }
            set { _LastActionActivityCheck = DateTime.SpecifyKind(value, DateTimeKind.Unspecified); }
		}

		/// <summary>
		/// Has no DataMember attribute, so the data contract serializer leaves it out and a
		/// deserialized copy holds zero.
		/// </summary>
		public float RetransmitsPerSec { get; set; }

		public FileActionStatus Clone()
		{
			return (FileActionStatus)MemberwiseClone();
		}

		public override string ToString()
		{
			StringBuilder l = new StringBuilder(1024);
			l.Append("FileActionStatus ");
			l.AppendFormat("FileAction={0}, SourceRoot={1}, SubFolder={2}, FileName={3}", FileAction.ToString(), SourceRoot, SubFolder, FileName);
			l.AppendFormat(", RequestId={0}", RequestId.ToString());
			// Reading ClassSize here computes and caches it if it was still zero.
			l.AppendFormat(", ClassSize={0:n0}", ClassSize);
			l.Append(Environment.NewLine);
			l.Append("    ");
			l.AppendFormat("StartTime={0:yyyy-MM-dd HH:mm:ss}, FileSize={1:n0}, BytesCopied={2:n0}, BytesTransmitted={3:n0}, Flags={4}", StartTime, FileSize, BytesCopied, BytesTransmitted, Flags.ToString());
			l.Append(Environment.NewLine);
			l.Append("    ");
			l.AppendFormat("LastActionActivityCheck={0}", _LastActionActivityCheck);
			l.AppendFormat(", RetransmitsPerSec={0:n1}", RetransmitsPerSec);

			if (DestRoots != null)
			{
				foreach (string DestRoot in DestRoots)
				{
					l.Append(Environment.NewLine);
					l.Append("    ");
					l.Append("DestRoot=");
					l.Append(DestRoot);
				}
			}

			return l.ToString();
		}

		private int _ClassSize;
		public int ClassSize
		{
            get
            {
                // Zero marks the size as not yet computed; once set, the value is kept even if the
                // strings or DestRoots change afterwards, and Clone copies it along.
                if (_ClassSize == 0)
                {
                    _ClassSize = 8;

                    _ClassSize += 16;

                    // Longs.  StartTime, FileSize, BytesCopied, BytesTransmitted, LastActionActivityCheck
                    _ClassSize += (8 * 5);

                    _ClassSize += 24;

                    _ClassSize += 16;	//  RequestId

                    System.Text.UTF8Encoding _UTF8Encoding = new System.Text.UTF8Encoding();
                    // The three strings are joined before counting and a null joins as empty, so
                    // SubFolder "a", SourceRoot "bc" and a null FileName count 3 bytes, plus 6,
                    // adding 9.
                    _ClassSize += 6 + _UTF8Encoding.GetByteCount(SubFolder + SourceRoot + FileName);

                    if (DestRoots != null)
                    {
                        _ClassSize += (8 * DestRoots.Length);

                        for (int Si = 0; Si <= DestRoots.GetUpperBound(0); Si++)
                        {
                            // Appending "" turns a null entry into an empty string, so each entry
                            // adds 2 plus its UTF-8 length on top of the 8 added above; a null
                            // entry adds 10 in total.
                            _ClassSize += 2 + _UTF8Encoding.GetByteCount(DestRoots[Si] + "");
                        }
                    }
                }

                return _ClassSize;
            }
		}


		/// <summary>
		/// Both dates start at MELRADEXBase.DBDateZero rather than DateTime.MinValue. They pass
		/// through the setters, so their Kind is Unspecified.
		/// </summary>
		public FileActionStatus()
		{
			StartTime = SPIBase.DBDateZero;
			LastActionActivityCheck = SPIBase.DBDateZero;
		}
	}
}
