using System;
using System.Linq;
using System.Text;
using System.Runtime.Serialization;
using LandaRia;
using SPIStdEnumLib;

namespace JalmeDor
{
	/// <summary>
	/// A single block of data transmitted to or from FileIOClient.  The data in this block can be part of a file copy, part of a xml stream,
	///  or part of some control message that the FileIO service is sending to or reading from FileIOClient.
	/// </summary>
	[DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
	public class FileBuffer
	{
		/// <summary>
		/// Each buffer sent to the client from the service contains flags and identifying
		/// information about the packet format.
		/// </summary>
		[Flags]
		public enum sectDescFlags : int
		{
			/// <summary>
			/// The lower values mark what the block carries, and the higher ones are transport and
			/// state markers. Bits can be combined, for example FileData | Compressed = 257.
			/// </summary>
			NotSet = 0,
			FileData = 1,
			DeltaSignatures = 4,
			DeltaHeaders = 8,
			StreamHdr = 16,
			Compressed = 256,
			UdpTransmission = 512,
			ResendBlock = 1024,
			BackupRead = 2048,
			ResendAllBlocks = 4096,
			StreamEOF = 0x20000,
			LastOfSequence = 0x40000,
			ReplyNeeded = 0x80000,
			IsReply = 0x100000,
			Encrypted = 0x200000,
			DeltaBlockNumberReset = 0x400000,
			EndCopyOnFile = 0x800000,
			FirstSourceSignature = 0x1000000,
			IsCommandBlockFollows = 0x2000000,
			IsDataSinkResume = 0x4000000,
			IsWriteComplete = 0x8000000,
			UseBytesProcessed = 0x10000000,
			Error = 0x20000000,
		}

		[DataMember(Order = 1)]
		public sectDescFlags BlockType { get; set; }
		[DataMember(Order = 2)]
		public int SequenceNumber { get; set; }
		[DataMember(Order = 3)]
		public int SignatureRecursionLevel { get; set; }
		[DataMember(Order = 4)]
		public long BlockOffset { get; set; }

		/// <summary>Local use internally</summary>
		[DataMember(Order = 5)]
		public int BufferOffset { get; set; }

		/// <summary>Amount of valuable data in Buffer</summary>
		[DataMember(Order = 6)]
		public int DataInBuffer { get; set; }

		/// <summary>Local use internally</summary>
		[DataMember(Order = 7)]
		public int BytesProcessed { get; set; }

		/// <summary>Indicates how many bytes in the buffer are file header bytes</summary>
		[DataMember(Order = 8)]
		public int HeaderBytesInBuffer { get; set; }

		[DataMember(Order = 9)]
		public WinAPIs.StreamIds StreamId { get; set; }
		[DataMember(Order = 10)]
		public string StreamName { get; set; }

		//Byte Array to Send or Receive.
		[DataMember(Order = 11)]
		public byte[] Buffer { get; set; }

		public override string ToString()
		{
			StringBuilder l = new StringBuilder(1024);

			l.AppendFormat("FileBuffer BlockType={0}", BlockType.ToString());
			l.AppendFormat(", BlockOffset={0:n0}", BlockOffset);

			if (Buffer == null)
				l.Append(", Buffer is Nothing");
			else
				l.AppendFormat(", Buffer.Length={0:n0}", Buffer.Length);

			l.Append(Environment.NewLine);
			l.Append("    ");

			l.AppendFormat("DataInBuffer={0:n0}", DataInBuffer);
			l.AppendFormat(", BufferOffset={0:n0}", BufferOffset);
			l.AppendFormat(", BytesProcessed={0:n0}", BytesProcessed);
			l.AppendFormat(", SequenceNumber={0:n0}", SequenceNumber);
		    l.AppendFormat(", SignatureRecursionLevel={0}", SignatureRecursionLevel);

			l.Append(Environment.NewLine);
			l.Append("    ");
			l.AppendFormat("HeaderBytesInBuffer={0:n0}", HeaderBytesInBuffer);
			l.AppendFormat(", StreamId={0}", StreamId);
			l.AppendFormat(", StreamName={0}", StreamName);

			return l.ToString();
		}

		/// <summary>Makes a clone of all field values, leaving the clone without a buffer and with a zero BufferOffset</summary>
		public FileBuffer Clone()
		{
			FileBuffer n = (FileBuffer)MemberwiseClone();
			n.Buffer = null;
			n.BufferOffset = 0;
			return n;
		}

		/// <summary>
		/// This copies the first DataInBuffer bytes, starting at index 0, into a new buffer from
		/// BufferManager. When Buffer is null or DataInBuffer is zero, Destination.Buffer is left
		/// untouched.
		/// </summary>
		public void CloneReferences(FileBuffer Destination)
		{
			if (Buffer != null && DataInBuffer > 0)
			{
                Destination.Buffer = BufferManager.GetBuffer(DataInBuffer, false);
                Array.Copy(Buffer, 0, Destination.Buffer, 0, DataInBuffer);
			}
		}

	}
}
