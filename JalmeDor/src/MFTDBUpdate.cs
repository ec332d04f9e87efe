/*
 * Describes one database change to pass on: which kind of record changed, up to two Guid keys and
 * a long key, and flags for deletion or hub-only handling.
 */
using System;
using System.Runtime.Serialization;
using System.Text;

namespace JalmeDor
{
	[DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
	public class MFTDBUpdate
	{
		#region Type Enum
		public enum MFTDBUpdate_Types
		{
			/// <summary>
			/// Members after None take implicit values 1 to 26 in listed order, so inserting one in
			/// the middle renumbers everything after it; Hub_LogTestConnection is pinned at 27,
			/// right after TriggerEvent at 26.
			/// </summary>
			None = 0,
			AgentConfig,
			AgentConnection,
			AlertDefn,
			ArchiveRuleInterval,
			ArchiveRule,
			DesktopFolder,
			FTPProfile,
			Interval,
			IntervalSet,
			IntervalSizeFilters,
			RootPath,
			RulePath,
			Rule,
			RuleSet,
			Schedule,
			Security,
			ServerFolder,
			Server,
			ServerInFolder,
			SMTPProfile,
			Volume,
			Options,
			Trigger,
			TriggerAction,
			TriggerEventGroup,
			TriggerEvent,
			Hub_LogTestConnection = 27,
		}
		#endregion

		#region Flag Enum
		[Flags]
		public enum MFTDBUpdate_Flags
		{
			None = 0,
			Delete = 1,
			ApplyUpdateToHubOnly = 2,
		}
		#endregion

		#region DataMembers
		[DataMember(Order = 1)]
		public Guid ChangeId { get; set; } = Guid.NewGuid();

		[DataMember(Order = 2)]
		public MFTDBUpdate_Types ChangeType { get; set; }

		[DataMember(Order = 3)]
		public Guid KeyGUID { get; set; }

		[DataMember(Order = 4)]
		public Guid KeyGUID2 { get; set; }

		[DataMember(Order = 5)]
		public long KeyLong { get; set; }

		[DataMember(Order = 6)]
		public MFTDBUpdate_Flags Flags { get; set; }
		#endregion

		#region ToString Override
		public override string ToString()
		{
			StringBuilder sb = new StringBuilder(2048);

			sb.AppendFormat("MFTDBUpdate ChangeType={0}", ChangeType.ToString());
			sb.AppendFormat(", KeyGUID={0}", KeyGUID);
			sb.AppendFormat(", KeyLong={0:n0}", KeyLong);
			sb.AppendFormat(", KeyGUID2={0}", KeyGUID2);

			sb.Append(Environment.NewLine);
			sb.Append("    ");
			sb.AppendFormat("ChangeId={0}", ChangeId);
			sb.AppendFormat(", Flags={0}", Flags.ToString());
			sb.AppendFormat(", ClassSize={0:n0}", ClassSize);

			return sb.ToString();
		}
		#endregion

		#region ClassSize Property
		public int ClassSize
		{
			get
			{
				int classSize = 0;
				// Always 64 (three Guids at 16 plus 8 plus 8), whatever the keys hold.
				classSize = (3 * 16) + 8 + 8;
				return classSize;
			}
		}
		#endregion


	}
}
