using System;
using System.Runtime.Serialization;
using System.Text;
using LandaRia;

namespace JalmeDor
{
	/// <summary>
	/// FileIO client-to-peer descriptor.  Sends a message to a peer to start a activity (upload or download) of requested data.  A delta need
	/// always send key metrics about the target file so that the peer can know if their own instance of the file is the same version.
	/// </summary>
	[DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
	public class DeltaRequest
	{
		/// <summary>The RequestType always specifies what kind of request this is.</summary>
		public enum RequestTypes : int
		{
			NotSet = 0,
			SignatureRequest = 1,
			FileDataRequest = 2,
			StatusUpdate = 3,
			DeltaRequestParallel = 4,
			DeltaRequestSequential = 5,
			DeltaResponse = 6,
		}

		/// <summary>
		/// The DataMember Order values fix the element order on the wire. Keep them stable so peers
		/// built from this contract still match.
		/// </summary>
		[DataMember(Order = 1)]
		public RequestTypes RequestType { get; set; }
		/// <summary>
		/// These values are single bits, so they can be combined, for example ReadFromSeed |
		/// ReadingHeaderOnly = 12.
		/// </summary>
		[Flags]
		/// <summary>Special flags for a delta request or status request.</summary>
		public enum DeltaRequestFlags : int
		{
			notset = 0x00, // 0
			ForceEOFFlag = 0x01, // 1
			ReadFromSource = 0x02,  // 2
			ReadFromSeed = 0x04, // 4
			ReadingHeaderOnly = 0x08, // 8
			SQLVerifyStatus = 0x10, // 16
			SQLRestoreStatus = 0x20, // 32
			NoCopy = 0x40,
			ReturnSignature = 0x80,
		}

		[DataMember(Order = 2)]
		public DeltaRequestFlags Flags { get; set; }

		/// <summary>Specifies the level of recursion on this delta request, where the first request on the initial file is 1, the next request is 2, and so on.</summary>
		[DataMember(Order = 3)]
		public int SignatureLevel { get; set; }

		/// <summary>Specifies the number of needs being sent for this delta request.</summary>
		[DataMember(Order = 4)]
		public int NeedsCount { get; set; }

		[DataMember(Order = 5)]
		public byte[] Needs { get; set; }

		[DataMember(Order = 6)]
		public long BytesCopied { get; set; }
		[DataMember(Order = 7)]
		public long ActivityCounter { get; set; }
		[DataMember(Order = 8)]
		public Guid StartDeltaReqId { get; set; }  // this is the id of the reqMsg for the whole signature delta process

		/// <summary>
		/// MemberwiseClone would share the Needs array with the original, so a non-empty Needs is
		/// copied into its own buffer from BufferManager. A null or empty Needs stays shared as is.
		/// </summary>
		public DeltaRequest Clone()
		{
			DeltaRequest f;
			f = (DeltaRequest)MemberwiseClone();
            if (Needs != null && Needs.Length > 0)
            {
                f.Needs = BufferManager.GetBuffer(Needs.Length, false);
                Array.Copy(Needs, 0, f.Needs, 0, Needs.Length);
            }
			return f;
		}

		public override string ToString()
		{
			StringBuilder l = new StringBuilder(512);

			l.AppendFormat("DeltaRequest RequestType={0}", RequestType.ToString());
			l.AppendFormat(", SignatureLevel={0:n0}", SignatureLevel);
			l.AppendFormat(", NeedsCount={0:n0}", NeedsCount);
			l.AppendFormat(", BytesCopied={0:n0}", BytesCopied);
			l.Append(Environment.NewLine);
			l.Append("    ");
			l.AppendFormat("ActivityCounter={0:n0}", ActivityCounter);
			l.AppendFormat(", StartDeltaReqId={0}", StartDeltaReqId);
			l.AppendFormat(", Flags={0}", Flags);
			// Needs.Length is logged only when NeedsCount is positive and Needs is present, so a
			// missing array never throws here.
			if (NeedsCount > 0 && Needs != null)
                l.AppendFormat(", Needs.Length={0:n0}", Needs.Length);

			return l.ToString();
		}

		/// <summary>
		/// This builds a new key on each read from the current SignatureLevel and ActivityCounter.
		/// It is a struct, so it holds a snapshot.
		/// </summary>
		public DeltaRequestKey DeltaRequestKeyValue
		{
			get
			{
				DeltaRequestKey t = new DeltaRequestKey();
				t.SignatureLevel = SignatureLevel;
				t.ActivityCounter = ActivityCounter;
				return t;
			}
		}

		public struct DeltaRequestKey : IComparable<DeltaRequestKey>
		{
			public int SignatureLevel { get; set; }
			public long ActivityCounter { get; set; }

			/// <summary>
			/// Keys sort by SignatureLevel first and use ActivityCounter only to break ties. For
			/// example, (1, 50) sorts before (2, 3).
			/// </summary>
			public int CompareTo(DeltaRequestKey other)
			{
				int q = 0;
				q = SignatureLevel.CompareTo(other.SignatureLevel);
				if (q == 0)
					q = ActivityCounter.CompareTo(other.ActivityCounter);

				return q;
			}
		}
	}
}
