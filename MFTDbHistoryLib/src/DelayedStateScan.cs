/*
 * Holds a queued scan keyed by a pair of GUIDs, and exposes the pair as a single tuple identity
 * through IIdentifier for generic lookups.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text;

namespace MFTDbHistoryLib
{
	public class DelayedStateScan : IIdentifier<(Guid RootPathId, Guid StateScanId)>
	{

		public Guid RootPathId { get; set; }

		public Guid StateScanId { get; set; }

		(Guid RootPathId, Guid StateScanId) IIdentifier<(Guid RootPathId, Guid StateScanId)>.Id 
		{
			get => (RootPathId, StateScanId);
			// Deconstructing assignment, so setting Id replaces both key parts at once.
			set => (RootPathId, StateScanId) = value;
		}

		public override string ToString()
		{
			StringBuilder sb = new StringBuilder(2048);
			sb.AppendFormat("DelayedStateScan RootPathId={0}",RootPathId);
			sb.AppendFormat(", StateScanId={0}", StateScanId); 
			return sb.ToString();
		}

		/// <summary>Largest observed useable size estimate for this class </summary>
		public int ClassSize
		{
			get {
				// Constant 48, independent of the GUID values held.
				return 16 + 32;
			}
		}

	}
}
