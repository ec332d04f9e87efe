/*
 * Describes one version of a file under a root path for data-contract transfer: its name, version
 * number, dates, size, archive type and attributes. The date setters drop the DateTimeKind,
 * ClassSize gives a byte estimate, and Clone makes a shallow copy.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using LandaRia;
using SPIStdEnumLib;

namespace JalmeDor
{
	[DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
	public class FileVersion
	{
		[DataMember(Order = 1)]
		public Guid RootPathId { get; set; }

		[DataMember(Order = 2)]
		public string FileName { get; set; }

		[DataMember(Order = 3)]
		public int VersionNumber { get; set; }

		/// <summary>
		/// Every assignment, including one made during deserialization, is reset to
		/// DateTimeKind.Unspecified, so any UTC or local marker on the incoming value is lost.
		/// </summary>
		[DataMember(Order = 4)]
		public DateTime ModDate { get { return _ModDate; } set { _ModDate = DateTime.SpecifyKind(value, DateTimeKind.Unspecified); } }
		DateTime _ModDate;

		[DataMember(Order = 5)]
		public DateTime CreateDate { get { return _CreateDate; } set { _CreateDate = DateTime.SpecifyKind(value, DateTimeKind.Unspecified); } }
		DateTime _CreateDate;

		[DataMember(Order = 6)]
		public long FileSize { get; set; }

		[DataMember(Order = 7)]
		public SPIEnums.ArchInternalTypes ArchiveType { get; set; }
		[DataMember(Order = 8)]
		public WinAPIs.FileAttributes FileAttributes { get; set; }

		public FileVersion()
		{
			// These go through the setters, so the starting dates also have Unspecified kind.
			ModDate = SPIBase.DBDateZero;
			CreateDate = SPIBase.DBDateZero;
		}

		public override string ToString()
		{
			StringBuilder sb = new StringBuilder(1024);
			sb.Append("FileVersion ");
			sb.AppendFormat("RootPathId={0}, FileName={1}", RootPathId, FileName);
			sb.Append(Environment.NewLine);                  sb.Append("    ");
			sb.AppendFormat("VersionNumber={0:n0}, ModDate={1:yyyy-MM-dd HH:mm:ss}, CreateDate={2:yyyy-MM-dd HH:mm:ss}, FileSize={3:n0}", VersionNumber, ModDate, CreateDate, FileSize);
			sb.AppendFormat(", ClassSize={0:n0}", ClassSize);
			sb.Append(Environment.NewLine);                  sb.Append("    ");
			sb.AppendFormat("ArchiveType={0}, FileIOAttributes={1}", ArchiveType.ToString(), FileIOAttributes.ToString());
			return sb.ToString();
		}

		public int ClassSize
		{
			get
			{
				// The size is 44 fixed bytes plus 2 and the UTF-8 byte length of FileName, with a
				// null name counting as empty; FileName "abc" gives 44 + 2 + 3 = 49.
				int s = 16 + 4 + 8 + 8 + 8;
				UTF8Encoding enc = new UTF8Encoding();
				s += 2 + enc.GetByteCount(FileName ?? "");
				return s;
			}
		}

		/// <summary>
		/// Casts the stored WinAPIs value bit for bit to System.IO.FileAttributes and back; no flag
		/// is mapped one by one.
		/// </summary>
		public System.IO.FileAttributes FileIOAttributes { get { return (System.IO.FileAttributes)FileAttributes; } set { FileAttributes = (WinAPIs.FileAttributes)value; } }

		public FileVersion Clone()
		{
			return (FileVersion)MemberwiseClone();
		}
	}
}
