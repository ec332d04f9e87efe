/*
 * Bundles a list of MFTDBUpdate changes with information about who requested them, batch flags and
 * optional exception data, for sending as one data contract. ToString prints the header and then
 * each update's own text, and ClassSize adds a header figure to each update's ClassSize.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text;
using LandaRia;

namespace JalmeDor
{
	[DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
	public class MFTDBUpdates
	{
		#region Flags Enum
		[Flags]
		public enum MFTDBUpdates_Flags
		{
			None = 0,
			LicensesUpdated = 1,
			SecurityTableChanged = 2,
			NotAnEcho = 4,
			SyncronizeNow = 8,
			UpdateSecurityRights = 16,
		}
		#endregion

		/// <summary>
		/// Having no DataMember attribute, this field is left out when the object is serialized.
		/// </summary>
		public SPIException MELRADEXEx;

		#region DataMembers
		[DataMember(Order = 1)]
		public Guid RequestId { get; set; } = Guid.Empty;

		[DataMember(Order = 2)]
		public MFTDBUpdates_Flags Flags { get; set; }

		[DataMember(Order = 3)]
		public List<MFTDBUpdate> DBUpdates { get; set; }

		[DataMember(Order = 4)]
		public SPIBase.SPIProgramIds RequesterProgramType { get; set; }

		[DataMember(Order = 5)]
		public string RequesterUserId { get; set; }

		[DataMember(Order = 6)]
		public string RequesterMachine { get; set; }

		[DataMember(Order = 7)]
		public string RequesterGroups { get; set; }

		[DataMember(Order = 8)]
		public Guid RequesterConnectorId { get; set; }

		/// <summary>
		/// Orders jump from 8 to 13; only relative order matters to the serializer.
		/// </summary>
		[DataMember(Order = 13)]
		public int NumSystemAlerts { get; set; }

		[DataMember(Order = 14)]
		public Guid DBGuid { get; set; }

		[DataMember(Order = 15)]
		public MELRADEXExceptionData MELRADEXExData { get; set; }
		#endregion

		#region ToString Override
		public override string ToString()
		{
			StringBuilder sb = new StringBuilder(2048);

			sb.Append("MFTDBUpdates ");
			sb.AppendFormat("RequestId={0}", RequestId);
			sb.AppendFormat(", Flags={0}", Flags);

			sb.Append(Environment.NewLine);
			sb.AppendFormat("    RequesterProgramType={0}", RequesterProgramType);
			sb.AppendFormat(", NumSystemAlerts={0}", NumSystemAlerts);
			sb.AppendFormat(", RequesterConnectorId={0}", RequesterConnectorId);
			sb.AppendFormat(", DBGuid={0}", DBGuid);

			sb.Append(Environment.NewLine);
			sb.AppendFormat("    RequesterUserId={0}", RequesterUserId);
			sb.AppendFormat(", RequesterMachine={0}", RequesterMachine);
			// Only whether groups are present is printed, never their contents.
			if ((RequesterGroups ?? string.Empty).Length == 0)
			{
				sb.Append(", RequesterGroups=(none)");
			}
			else
			{
				sb.Append(", RequesterGroups=(present)");
			}

			if (MELRADEXExData != null)
			{
				sb.Append(Environment.NewLine);
				sb.Append("    MELRADEXExData: ");
				sb.Append(MELRADEXExData.ToString());
			}

			if (DBUpdates != null)
			{
				// Every element must be non-null, since each one's ToString is called directly.
				foreach (MFTDBUpdate dbUpdateInst in DBUpdates)
				{
					sb.Append(Environment.NewLine);
					sb.Append(dbUpdateInst.ToString());
				}
			}

			return sb.ToString();
		}
		#endregion

		#region ClassSize Property
		public int ClassSize
		{
			get
			{
				int _classSize = 0;

				// The header allowances total 4 + 8 + 64 + 32 = 108.
				_classSize = 4 + 8; // Flags, RequestId, 
				_classSize = _classSize + (4 * 16); // RequesterProgramType, NumSystemAlerts, RequesterConnectorId, DBGuid
				_classSize = _classSize + (1 * 32); // RequesterUserId, RequesterMachine, RequesterGroups
				// Shifting left by one doubles the character count, two bytes per UTF-16 char;
				// user "bob", machine "PC1" and null groups add 12, for 120 before updates.
				_classSize = _classSize + (((RequesterUserId ?? string.Empty).Length +
					(RequesterMachine ?? string.Empty).Length +
					(RequesterGroups ?? string.Empty).Length) << 1);

				if (DBUpdates != null)
				{
					foreach (MFTDBUpdate dbUpdateInst in DBUpdates)
					{
						// Each MFTDBUpdate adds its fixed 64, so two updates take 120 to 248.
						_classSize = _classSize + dbUpdateInst.ClassSize;
					}
				}

				return _classSize;
			}
		}
		#endregion


	}
}
