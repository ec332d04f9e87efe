/*
 * Holds one reply of status data as a data contract and splits it into packets that each fit a
 * byte budget. ClassSize estimates the object's size by adding a fixed header, the UTF-8 bytes of
 * two strings and the ClassSize of every nested item. ToString renders the same members as
 * multi-line text. MoveStatus is called repeatedly on one instance. Each call returns a shallow
 * clone carrying the scalar members plus as many leading list items and whole single objects as
 * the budget allows, and removes what it moved from the instance. StartOfReply stays only on the
 * first returned packet, and EndOfReply is set on the packet that empties the instance.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.Serialization;

namespace JalmeDor
{
    /// <summary>
    /// MFTFileStatusPkg encapsulates MFTFileStatus data to be sent from the MELRADEXFileIO service to a client,
    ///   such as from the MELRADEXFileIO service to SPIFIAnalyzer.
    /// If needed, this class will break data into packets containing one or more non-zero length lists.
    /// Specifically, Flags, RequestId, and the Lists: FileItems, RootPathItems, VolumeItems and ServerItems
    ///   are maintained when breaking packets.
    /// Does not handle lists longer than 2,000,000,000 items - but who'd ever want to see that many
    ///   files show up as status, anyway?
    /// </summary>
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
    public class MFTFileStatusPkg
    {
        /// <summary>
        /// Bit flags that combine with OR, since each value is a distinct power of two. MoveStatus
        /// only changes StartOfReply and EndOfReply. Every other bit is copied into each packet by
        /// the clone and is cleared on the instance only when it becomes empty.
        /// </summary>
        [Flags]
        public enum MFTFileStatusPkg_Flags : int
        {
            None = 0,
            StartOfReply = 0x01,
            EndOfReply = 0x02,
            SubscribedStatus = 0x04,
            FilteredByRuleSet = 0x08,
            FilteredByRootPath = 0x10,
            FilteredByServer = 0x20,
            DeletingRoots = 0x40,
            HistoryDeleteActive = 0x80,
        }
        /// <summary>
        /// Not marked as a DataMember, so the data contract serializer leaves it out. It is also
        /// ignored by ToString, ClassSize and MoveStatus, though the shallow clone copies the
        /// reference into every packet.
        /// </summary>
        public LandaRia.SPIException MELRADEXEx;

        /// <summary>
        /// The Order values fix the order of members in the serialized contract. Order 15 is
        /// unused, and every number here must stay unique.
        /// </summary>
        [DataMember(Order = 1)]
        public Guid RequestId { get; set; }

        // New fields
        [DataMember(Order = 2)]
        public MFTFileStatusPkg_Flags Flags { get; set; }

        /// <summary>
        /// Each list member below may be null or empty. ToString, ClassSize and MoveStatus treat
        /// both the same way, and MoveStatus hands out leading items of each list across successive
        /// packets.
        /// </summary>
        [DataMember(Order = 3)]
        public List<MFTRuleSetStatus> RuleSets { get; set; }

        [DataMember(Order = 4)]
        public List<MFTServerStatus> ServerItems { get; set; }

        [DataMember(Order = 5)]
        public List<MFTVolStats> VolumeItems { get; set; }

        [DataMember(Order = 6)]
        public List<MFTRootStats> RootPathItems { get; set; }

        /// <summary>
        /// Usually the longest list. MoveStatus fills it only after RuleSetGroups, RuleSets,
        /// ComputerGroups, ServerItems, VolumeItems and RootPathItems have taken their share of the
        /// budget.
        /// </summary>
        [DataMember(Order = 7)]
        public List<MFTFileStatus> FileItems { get; set; }

        [DataMember(Order = 8)]
        public List<MFTAlert> Alerts { get; set; }

        [DataMember(Order = 9)]
        public List<MFTCompletedAction> CompletedActions { get; set; }

        /// <summary>
        /// Unlike the other nested members, its size is estimated from the length of its ToString
        /// text rather than a ClassSize property. Both ClassSize and MoveStatus use that same
        /// estimate.
        /// </summary>
        [DataMember(Order = 10)]
        public MELRADEXExceptionData MELRADEXExData { get; set; }

        /// <summary>
        /// Sized and moved like the other lists. MoveStatus offers it budget only after FileItems.
        /// </summary>
        [DataMember(Order = 11)]
        public List<MFTSubfolderStatus> SubfolderItems { get; set; }

        // New fields for AdminTools
        [DataMember(Order = 12)]
        public MFTRootStats SystemStatistics { get; set; }

        /// <summary>
        /// Scalar members such as this one are never split. MemberwiseClone copies them into every
        /// packet, and the instance keeps them between calls.
        /// </summary>
        [DataMember(Order = 13)]
        public int NumOfflineMachines { get; set; }

        /// <summary>
        /// A 64-bit count that ClassSize does not add separately; ToString prints it with group
        /// separators.
        /// </summary>
        [DataMember(Order = 14)]
        public long FileStateRecordsAdded { get; set; }

        // NOTE - Add new fields >AFTER< all used fields and at the *END* of the data contract!
        [DataMember(Order = 16)]
        public int TotalResolvedAlerts { get; set; }
        /// <summary>
        /// Copied unchanged into every packet like the other counts.
        /// </summary>
        [DataMember(Order = 17)]
        public int NumOfflineVolumes { get; set; }
        /// <summary>
        /// This string and LicensedOrgName are added to ClassSize as UTF-8 bytes. Because every
        /// packet carries both strings, their size is charged against the budget of every packet.
        /// </summary>
        [DataMember(Order = 18)]
        public string SystemMessage { get; set; }
        [DataMember(Order = 19)]
        public string LicensedOrgName { get; set; }
        [DataMember(Order = 20)]
        public int LicensedOrgId { get; set; }
        /// <summary>
        /// MoveStatus never changes this value, so every packet of a reply carries the same total.
        /// </summary>
        [DataMember(Order = 21)]
        public int TotalItemsAvailable { get; set; }
        /// <summary>
        /// Copied unchanged into each packet by the clone.
        /// </summary>
        [DataMember(Order = 22)]
		public Guid RequesterConnectorId { get; set; }
        [DataMember(Order = 23)]
        public List<MFTRuleSetGroupStatus> RuleSetGroups { get; set; }
        [DataMember(Order = 24)]
        public List<MFTJobStatistics> JobStatistics { get; set; }
        [DataMember(Order = 25)]
        public int NumSystemUnresolvedAlerts { get; set; }
        /// <summary>
        /// Moved in leading chunks after RuleSets and before ServerItems.
        /// </summary>
        [DataMember(Order = 26)]
        public List<MFTComputerGroup> ComputerGroups { get; set; }
        // Conditionally generated - for System Performance page in AdminTools       
        [DataMember(Order = 27)]
        public List<HubStatistic> HubStatistics { get; set; }
        /// <summary>
        /// A single object that MoveStatus moves whole or not at all. It stays on the instance
        /// until a packet has enough room for it.
        /// </summary>
        [DataMember(Order = 28)]
        public HubStatistic HubTotalStatistics { get; set; }
        /// <summary>
        /// MoveStatus fills this list last, so it only gets the budget left after every other list
        /// and single object.
        /// </summary>
        [DataMember(Order = 29)]
        public List<SortFieldEntry> SortFieldList { get; set; }
        /// <summary>
        /// A single object moved whole once it fits. It is the last member checked before
        /// EndOfReply is set.
        /// </summary>
        [DataMember(Order = 30)]
        public MFTSystemSummary SystemSummary { get; set; }
        /// <summary>
        /// Scalar limits copied into every packet; ClassSize adds nothing for them.
        /// </summary>
        [DataMember(Order = 31)]
		public int MaxPendingScans { get; set; }
        [DataMember(Order = 32)]
		public int MaxPendingActions { get; set; }

        /// <summary>
        /// Builds a multi-line text dump: header scalars first, then a counted section for each
        /// non-empty list, then the single objects. It calls ClassSize, which walks every nested
        /// item, so its cost grows with the amount of data held.
        /// </summary>
        public override string ToString()
        {
            // 2048 is only the starting capacity; StringBuilder grows as needed for large replies.
            StringBuilder sb = new StringBuilder(2048);

            sb.AppendFormat("MFTFileStatusPkg RequestId={0}", RequestId);
            sb.AppendFormat(", TotalItemsAvailable={0:n0}", TotalItemsAvailable);
            // For a [Flags] enum this gives the set names joined by commas, for example
            // "StartOfReply, EndOfReply", and "None" when no bit is set.
            sb.AppendFormat(", Flags={0}", Flags.ToString());
            // Shows the same estimate MoveStatus compares against its byte budget.
            sb.AppendFormat(", ClassSize={0:n0}", this.ClassSize);
            sb.Append(Environment.NewLine);
            sb.AppendFormat("    MaxPendingScans={0:n0}", this.MaxPendingScans);
            sb.AppendFormat(", MaxPendingActions={0:n0}", this.MaxPendingActions);
            sb.Append(Environment.NewLine);
            sb.AppendFormat("NumOfflineMachines={0:n0}", this.NumOfflineMachines);
            sb.AppendFormat(", NumOfflineVolumes={0:n0}", this.NumOfflineVolumes);
            sb.AppendFormat(", NumSystemUnresolvedAlerts={0:n0}", this.NumSystemUnresolvedAlerts);
            sb.AppendFormat(", TotalResolvedAlerts={0:n0}", this.TotalResolvedAlerts);            
            sb.Append(Environment.NewLine);
            sb.AppendFormat("FileStateRecordsAdded={0:n0}", this.FileStateRecordsAdded);
            sb.AppendFormat(", LicensedOrgId={0}", this.LicensedOrgId);
            sb.AppendFormat(", LicensedOrgName={0}", this.LicensedOrgName);
            sb.AppendFormat(", RequesterConnectorId={0}", this.RequesterConnectorId);
            sb.Append(Environment.NewLine);
            // Null and empty messages are both skipped, so no empty "SystemMessage=" line appears.
            if ((this.SystemMessage ?? string.Empty).Length > 0)
            {
                sb.AppendFormat("SystemMessage={0}", this.SystemMessage);
                sb.Append(Environment.NewLine);
            }
            // Each list section is skipped when the list is null or empty. Otherwise it prints a
            // count header, then each item followed by a line break.
            if (this.RuleSetGroups != null && this.RuleSetGroups.Count > 0)
            {
                sb.Append(Environment.NewLine);
                // The n0 format adds culture-specific group separators, so 1234 prints as "1,234"
                // under an English culture.
                sb.AppendFormat("{0:n0} RuleSetGroups:", this.RuleSetGroups.Count);
                foreach (var item in this.RuleSetGroups)
                {
                    sb.Append(Environment.NewLine);
                    sb.Append(item.ToString());
                    sb.Append(Environment.NewLine);
                }
            }

            if (this.RuleSets != null && this.RuleSets.Count > 0)
            {
                sb.Append(Environment.NewLine);
                sb.AppendFormat("{0:n0} RuleSets:", this.RuleSets.Count);
                foreach (var item in this.RuleSets)
                {
                    sb.Append(Environment.NewLine);
                    sb.Append(item.ToString());
                    sb.Append(Environment.NewLine);
                }
            }

            if (this.ComputerGroups != null && this.ComputerGroups.Count > 0)
            {
                sb.Append(Environment.NewLine);
                sb.AppendFormat("{0:n0} ComputerGroups:", this.ComputerGroups.Count);
                foreach (var item in this.ComputerGroups)
                {
                    sb.Append(Environment.NewLine);
                    sb.Append(item.ToString());
                    sb.Append(Environment.NewLine);
                }
            }

            if (this.ServerItems != null && this.ServerItems.Count > 0)
            {
                sb.Append(Environment.NewLine);
                sb.AppendFormat("{0:n0} ServerItems:", this.ServerItems.Count);
                foreach (var item in ServerItems)
                {
                    sb.Append(Environment.NewLine);
                    sb.Append(item.ToString());
                    sb.Append(Environment.NewLine);
                }
            }

            if (this.VolumeItems != null && this.VolumeItems.Count > 0)
            {
                sb.Append(Environment.NewLine);
                sb.AppendFormat("{0:n0} VolumeItems:", this.VolumeItems.Count);
                foreach (var item in this.VolumeItems)
                {
                    sb.Append(Environment.NewLine);
                    sb.Append(item.ToString());
                    sb.Append(Environment.NewLine);
                }
            }

            if (this.RootPathItems != null && this.RootPathItems.Count > 0)
            {
                sb.Append(Environment.NewLine);
                sb.AppendFormat("{0:n0} RootPathItems:", this.RootPathItems.Count);
                foreach (var item in this.RootPathItems)
                {
                    sb.Append(Environment.NewLine);
                    sb.Append(item.ToString());
                    sb.Append(Environment.NewLine);
                }
            }

            if (this.FileItems != null && this.FileItems.Count > 0)
            {
                sb.Append(Environment.NewLine);
                sb.AppendFormat("{0:n0} FileItems:", this.FileItems.Count);
                foreach (var item in this.FileItems)
                {
                    sb.Append(Environment.NewLine);
                    sb.Append(item.ToString());
                    sb.Append(Environment.NewLine);
                }
            }

            if (this.SubfolderItems != null && this.SubfolderItems.Count > 0)
            {
                sb.Append(Environment.NewLine);
                sb.AppendFormat("{0:n0} SubfolderItems:", this.SubfolderItems.Count);
                foreach (var item in this.SubfolderItems)
                {
                    sb.Append(Environment.NewLine);
                    sb.Append(item.ToString());
                    sb.Append(Environment.NewLine);
                }
            }

            if (this.Alerts != null && this.Alerts.Count > 0)
            {
                sb.Append(Environment.NewLine);
                sb.AppendFormat("{0:n0} Alerts:", this.Alerts.Count);
                foreach (var item in this.Alerts)
                {
                    sb.Append(Environment.NewLine);
                    sb.Append(item.ToString());
                    sb.Append(Environment.NewLine);
                }
            }

            if (this.CompletedActions != null && this.CompletedActions.Count > 0)
            {
                sb.Append(Environment.NewLine);
                sb.AppendFormat("{0:n0} CompletedActions:", this.CompletedActions.Count);
                foreach (var item in this.CompletedActions)
                {
                    sb.Append(Environment.NewLine);
                    sb.Append(item.ToString());
                    sb.Append(Environment.NewLine);
                }
            }

            // A single object that gets a labelled line only when present.
            if (this.SystemStatistics != null)
            {
                sb.Append(Environment.NewLine);
                sb.Append("SystemStatistics: ");
                sb.Append(this.SystemStatistics.ToString());
                sb.Append(Environment.NewLine);
            }
            // Unlike the sections above, this header shows no item count.
            if (this.JobStatistics != null && this.JobStatistics.Count > 0)
            {
                sb.Append(Environment.NewLine);
                sb.Append("JobStatistics: ");
                foreach (var item in this.JobStatistics)
                {
                    sb.Append(Environment.NewLine);
                    sb.Append(item.ToString());
                    sb.Append(Environment.NewLine);
                }
            }

            // All sort entries go on one line, each followed by "; ".
            if (this.SortFieldList != null && this.SortFieldList.Count > 0)
            {
                sb.Append(Environment.NewLine);
                sb.Append("   SortFieldList: ");
                foreach (var item in this.SortFieldList)
                {
                    sb.Append(item.ToString());
                    sb.Append("; ");
                }
                // Trims the last "; ". The Count > 0 check guarantees at least one entry, so at
                // least two characters exist. For entries A and B, "A; B; " becomes "A; B".
                sb.Length -= 2;
            }

            // Added whether or not anything follows, so the dump always has a break before the hub
            // section.
            sb.Append(Environment.NewLine);
            // No line break follows this text; the next section starts with its own break.
            if (this.HubTotalStatistics != null)
            {
                sb.Append("HubTotalStatistics: ");
                sb.Append(this.HubTotalStatistics.ToString());
            }

            // Used for hub stats
            if (this.HubStatistics != null && this.HubStatistics.Count > 0)
            {
                // Hub items are separated by single line breaks, with no blank line between them.
                sb.Append(Environment.NewLine);
                sb.AppendFormat("HubStatistics: ({0:n0} items)", this.HubStatistics.Count);
                foreach (var item in this.HubStatistics)
                {
                    sb.Append(Environment.NewLine);
                    sb.Append(item.ToString());
                }
            }

            // The summary and exception data each start after a blank line so they stand apart at
            // the end of the dump.
            if (this.SystemSummary != null)
            {
                sb.Append(Environment.NewLine);
                sb.Append(Environment.NewLine);
                sb.Append(this.SystemSummary.ToString());
                sb.Append(Environment.NewLine);
            }

            // Printed last, so any error text appears at the end of the dump.
            if (this.MELRADEXExData != null)
            {
                sb.Append(Environment.NewLine);
                sb.Append(Environment.NewLine);
                sb.Append(this.MELRADEXExData.ToString());
                sb.Append(Environment.NewLine);
            }

            return sb.ToString();
        }

        /// <summary>
        /// An estimate of size in bytes, not an exact serialized length. MoveStatus subtracts it
        /// from its budget. It is the header constants plus string bytes plus the ClassSize of
        /// every nested object, summed in an int.
        /// </summary>
        public int ClassSize
        {
            get
            {
                int tot = 0;

                // 16 + 8 + 4 + 4 = 32.
                tot = 16 + 8 + 4 + 4;   // RequestId, Flags, Sizeof & more

                // Class references
                tot += 16 * 7;
                // With the 112 added for the seven class references above, this brings the running
                // total to 152; the next line makes it 168.
                tot += 8;
                tot += 8 * 2;

                // Strings
                System.Text.UTF8Encoding UTF8 = new System.Text.UTF8Encoding();
                // String concatenation turns a null into empty text, so two null strings add only
                // 4. For SystemMessage "Hi" and a null LicensedOrgName the total becomes 168 + 4 +
                // 2 = 174. Characters beyond ASCII count two or more bytes each.
                tot += 4 + UTF8.GetByteCount(this.SystemMessage + this.LicensedOrgName);

                // Add ruleset sizes
                if (this.RuleSetGroups != null)
                {
                    // A null list adds nothing. A null element inside a list would throw when its
                    // ClassSize is read.
                    foreach (MFTRuleSetGroupStatus RS in RuleSetGroups)
                    {
                        tot += RS.ClassSize;
                    }
                }

                // Add ruleset sizes
                if (this.RuleSets != null)
                {
                    foreach (MFTRuleSetStatus RS in RuleSets)
                    {
                        tot += RS.ClassSize;
                    }
                }

                // Add computer group sizes
                if (this.ComputerGroups != null)
                {
                    foreach (MFTComputerGroup item in this.ComputerGroups)
                    {
                        tot += item.ClassSize;
                    }
                }

                // Add server sizes
                if (this.ServerItems != null)
                {
                    foreach (MFTServerStatus Serv in ServerItems)
                    {
                        tot += Serv.ClassSize;
                    }
                }

                // Add volume sizes
                if (this.VolumeItems != null)
                {
                    foreach (MFTVolStats Vol in VolumeItems)
                    {
                        tot += Vol.ClassSize;
                    }
                }

                // Add rootpath sizes
                if (this.RootPathItems != null)
                {
                    foreach (MFTRootStats RP in RootPathItems)
                    {
                        tot += RP.ClassSize;
                    }
                }

                // Add file sizes
                if (this.FileItems != null)
                {
                    foreach (MFTFileStatus File in FileItems)
                    {
                        tot += File.ClassSize;
                    }
                }

                // Add subfolder sizes
                if (this.SubfolderItems != null)
                {
                    foreach (MFTSubfolderStatus item in SubfolderItems)
                    {
                        tot += item.ClassSize;
                    }
                }

                // Add Alerts sizes
                if (this.Alerts != null)
                {
                    foreach (MFTAlert item in Alerts)
                    {
                        tot += item.ClassSize;
                    }
                }

                // Add CompletedActions sizes
                if (this.CompletedActions != null)
                {
                    foreach (MFTCompletedAction item in CompletedActions)
                    {
                        tot += item.ClassSize;
                    }
                }

                // Add job stats sizes
                if (this.JobStatistics != null)
                {
                    foreach (MFTJobStatistics item in this.JobStatistics)
                    {
                        tot += item.ClassSize;
                    }
                }

                // Add SystemStatistics size
                if (this.SystemStatistics != null)
                {
                    // Single objects add their own ClassSize only when present.
                    tot += this.SystemStatistics.ClassSize;
                }

                // Add HubTotalStatistics size
                if (this.HubTotalStatistics != null)
                {
                    tot += HubTotalStatistics.ClassSize;
                }

                // Add SortFieldList sizes
                if (this.SortFieldList != null)
                {
                    foreach (var item in this.SortFieldList)
                    {
                        tot += item.ClassSize;
                    }
                }

                // Add HubStatistics sizes
                if (this.HubStatistics != null)
                {
                    foreach (var item in this.HubStatistics)
                    {
                        tot += item.ClassSize;
                    }
                }

                // Add SystemSummary size
                if (this.SystemSummary != null)
                {
                    tot += this.SystemSummary.ClassSize;
                }

                // Add MELRADEXExData size
                if (this.MELRADEXExData != null)
                {
                    // This estimate must match the one MoveStatus uses to decide whether
                    // MELRADEXExData fits.
                    tot += 16 * 16;      // class overhead of MELRADEXExceptionData object
                    // Two bytes per character of the ToString text. A 40-character text gives 256
                    // + 80 = 336.
                    tot += (this.MELRADEXExData.ToString() ?? string.Empty).Length * 2;	// size of data
                }
                
                // A large enough list could push the int sum past its maximum.
                return (tot);
            }
        }

        /// <summary>
        /// Returns a copy of the current class with...
        ///   All data and the EndOfReply bit set, if everything fits into the provided BytesAvail
        ///   Otherwise, as many leading list items as fit into the provided BytesAvail, with the
        ///    EndOfReply bit set only when nothing remains in the current class
        ///    
        /// In all cases:
        ///   on exit, the current class keeps the items that were not moved into the new packet
        ///   between calls, the data for all three members RequestID, TotalItemsAvailable, and Flags remain in the current class
        /// </summary>
        /// <param name="BytesAvail"></param>
        /// <returns></returns>
        public MFTFileStatusPkg MoveStatus(int BytesAvail)
        {
            // The caller calls this repeatedly on the same instance with a byte budget, sends each
            // returned packet, and stops after one carries EndOfReply. Each call shrinks the
            // instance's lists and clears its single objects as they move.
            MFTFileStatusPkg PackIn;

            // MemberwiseClone is shallow. Scalars, strings and Guids are copied, but lists and
            // nested objects start out shared between PackIn and this.
            PackIn = (MFTFileStatusPkg)MemberwiseClone();
            // The clone is taken before this line. So if the first call starts with StartOfReply
            // set, only its packet keeps it; every later clone is made from the cleared flags.
            this.Flags &= ~MFTFileStatusPkg_Flags.StartOfReply;   // only the first packet is the start of a reply
            // Whole-fit case. PackIn keeps the shared list and object references. The instance
            // drops its own references instead of clearing the lists, so the packet's data stays
            // intact.
            if (this.ClassSize <= BytesAvail)
            {
                this.RuleSetGroups = null;
                this.RuleSets = null;
                this.ComputerGroups = null;
                this.ServerItems = null;
                this.VolumeItems = null;
                this.RootPathItems = null;
                this.FileItems = null;
                this.SubfolderItems = null;
                this.Alerts = null;
                this.CompletedActions = null;
                this.JobStatistics = null;
                this.SystemStatistics = null;
                this.MELRADEXExData = null;
                this.HubStatistics = null;
                this.HubTotalStatistics = null;
                this.SortFieldList = null;
                this.SystemSummary = null;
                // After this the instance holds only scalars. Another call would fit at header
                // size and return a packet with no lists and only EndOfReply set.
                this.Flags = MFTFileStatusPkg_Flags.None;
                // EndOfReply is set here or at the end of the method, only once nothing remains to
                // send.
                PackIn.Flags |= MFTFileStatusPkg_Flags.EndOfReply;
                return (PackIn);								// Entire return ok - return ALL data 
            }

            // We need more than one packet to send all items in the current class...
            PackIn.Flags &= ~MFTFileStatusPkg_Flags.EndOfReply;   // not an end for PackIn yet - can be set later
            // Removes the shared references from the clone. Otherwise RemoveRange on the
            // instance's lists below would also strip items from the packet. A member the code
            // below does not move stays null in the packet.
            PackIn.RuleSetGroups = null;
            PackIn.RuleSets = null;
            PackIn.ComputerGroups = null;
            PackIn.ServerItems = null;
            PackIn.VolumeItems = null;
            PackIn.RootPathItems = null;
            PackIn.FileItems = null;
            PackIn.SubfolderItems = null;
            PackIn.Alerts = null;
            PackIn.CompletedActions = null;
            PackIn.JobStatistics = null;
            PackIn.SystemStatistics = null;
            PackIn.MELRADEXExData = null;
            PackIn.HubStatistics = null;
            PackIn.HubTotalStatistics = null;
            PackIn.SortFieldList = null;
            PackIn.SystemSummary = null;

            // With every member nulled, PackIn.ClassSize is the 168-byte header plus the string
            // cost, so 172 when both strings are empty. A budget of 1000 then leaves 828 for
            // items. If the budget goes to zero or below, no item with a positive size can be
            // added.
            BytesAvail -= PackIn.ClassSize;	// Account for RequestID, flags, etc Info
            // Greedy prefix copy, repeated for every list. Items are taken in order until the
            // first one that does not fit, so list order is preserved. Later lists are still
            // offered the leftover bytes. For a budget of 500 and sizes 200, 250, 100, the loop
            // takes two items, leaves 50, and stops at 100.
            if (this.RuleSetGroups != null && this.RuleSetGroups.Count > 0)
            {
                PackIn.RuleSetGroups = new List<MFTRuleSetGroupStatus>();
                // FirstO is the index of the last item moved, and -1 means none. In the example
                // above it ends at 1, so RemoveRange(0, 2) leaves only the 100-byte item on the
                // instance.
                int FirstO = -1;
                for (int i = 0; i < RuleSetGroups.Count; ++i)
                {
                    MFTRuleSetGroupStatus RS = RuleSetGroups[i];
                    int n = RS.ClassSize;
                    // An item exactly as large as the remaining budget still fits, because the
                    // test is strictly greater.
                    if (n > BytesAvail)
                    {
                        break;
                    }
                    PackIn.RuleSetGroups.Add(RS);
                    FirstO = i;
                    BytesAvail -= n;
                }
                if (FirstO >= 0)
                {
                    // Removing only after the loop keeps the indexes stable while items are being
                    // read.
                    this.RuleSetGroups.RemoveRange(0, FirstO + 1);		        // remove those added to PackIn above
                }
            }

            // Lists are filled in the fixed order of this method, so the lists handled first take
            // budget before later ones. If even the first item does not fit, the packet gets an
            // empty list rather than null.
            if (this.RuleSets != null && this.RuleSets.Count > 0)
            {
                PackIn.RuleSets = new List<MFTRuleSetStatus>();
                int FirstO = -1;
                for (int i = 0; i < RuleSets.Count; ++i)
                {
                    MFTRuleSetStatus RS = RuleSets[i];
                    int n = RS.ClassSize;
                    if (n > BytesAvail)
                    {
                        break;
                    }
                    PackIn.RuleSets.Add(RS);
                    FirstO = i;
                    BytesAvail -= n;
                }
                if (FirstO >= 0)
                {
                    this.RuleSets.RemoveRange(0, FirstO + 1);		        // remove those added to PackIn above
                }
            }

            // Same prefix pattern; the instance keeps any items that did not fit for the next
            // call.
            if (this.ComputerGroups != null && this.ComputerGroups.Count > 0)
            {
                PackIn.ComputerGroups = new List<MFTComputerGroup>();
                int FirstO = -1;
                for (int i = 0; i < ComputerGroups.Count; ++i)
                {
                    MFTComputerGroup item = ComputerGroups[i];
                    int n = item.ClassSize;
                    if (n > BytesAvail)
                    {
                        break;
                    }
                    PackIn.ComputerGroups.Add(item);
                    FirstO = i;
                    BytesAvail -= n;
                }
                if (FirstO >= 0)
                {
                    this.ComputerGroups.RemoveRange(0, FirstO + 1);		        // remove those added to PackIn above
                }
            }

            // Same prefix pattern for server items, using what the earlier lists left over.
            if (this.ServerItems != null && this.ServerItems.Count > 0)
            {
                PackIn.ServerItems = new List<MFTServerStatus>();
                int FirstO = -1;
                for (int i = 0; i < ServerItems.Count; ++i)
                {
                    MFTServerStatus Serv = ServerItems[i];
                    int n = Serv.ClassSize;
                    if (n > BytesAvail)
                    {
                        break;
                    }
                    PackIn.ServerItems.Add(Serv);
                    FirstO = i;
                    BytesAvail -= n;
                }
                if (FirstO >= 0)
                {
                    this.ServerItems.RemoveRange(0, FirstO + 1);		        // remove those added to PackIn above
                }
            }

            // Same prefix pattern for volume items.
            if (this.VolumeItems != null && this.VolumeItems.Count > 0)
            {
                PackIn.VolumeItems = new List<MFTVolStats>();
                int FirstO = -1;
                for (int i = 0; i < VolumeItems.Count; ++i)
                {
                    MFTVolStats Vol = VolumeItems[i];
                    int n = Vol.ClassSize;
                    if (n > BytesAvail)
                    {
                        break;
                    }
                    PackIn.VolumeItems.Add(Vol);
                    FirstO = i;
                    BytesAvail -= n;
                }
                if (FirstO >= 0)
                {
                    this.VolumeItems.RemoveRange(0, FirstO + 1);		        // remove those added to PackIn above
                }
            }

            // Same prefix pattern for root path items.
            if (this.RootPathItems != null && this.RootPathItems.Count > 0)
            {
                PackIn.RootPathItems = new List<MFTRootStats>();
                int FirstO = -1;
                for (int i = 0; i < RootPathItems.Count; ++i)
                {
                    MFTRootStats RP = RootPathItems[i];
                    int n = RP.ClassSize;
                    if (n > BytesAvail)
                    {
                        break;
                    }
                    PackIn.RootPathItems.Add(RP);
                    FirstO = i;
                    BytesAvail -= n;
                }
                if (FirstO >= 0)
                {
                    this.RootPathItems.RemoveRange(0, FirstO + 1);		        // remove those added to PackIn above
                }
            }

            // FileItems get whatever the six earlier lists left. When those lists are large, a
            // packet may carry no file items at all, and the file items wait for later calls.
            if (this.FileItems != null && this.FileItems.Count > 0)
            {
                PackIn.FileItems = new List<MFTFileStatus>();
                int FirstO = -1;
                for (int i = 0; i < FileItems.Count; ++i)
                {
                    MFTFileStatus File = FileItems[i];
                    int n = File.ClassSize;
                    if (n > BytesAvail)
                    {
                        break;
                    }
                    PackIn.FileItems.Add(File);
                    FirstO = i;
                    BytesAvail -= n;
                }
                if (FirstO >= 0)
                {
                    this.FileItems.RemoveRange(0, FirstO + 1);		        // remove those added to PackIn above
                }
            }

            // Same prefix pattern for subfolder items.
            if (this.SubfolderItems != null && this.SubfolderItems.Count > 0)
            {
                PackIn.SubfolderItems = new List<MFTSubfolderStatus>();
                int FirstO = -1;
                for (int i = 0; i < SubfolderItems.Count; ++i)
                {
                    MFTSubfolderStatus item = SubfolderItems[i];
                    int n = item.ClassSize;
                    if (n > BytesAvail)
                    {
                        break;
                    }
                    PackIn.SubfolderItems.Add(item);
                    FirstO = i;
                    BytesAvail -= n;
                }
                if (FirstO >= 0)
                {
                    this.SubfolderItems.RemoveRange(0, FirstO + 1);		        // remove those added to PackIn above
                }
            }

            // Same prefix pattern for alerts.
            if (this.Alerts != null && this.Alerts.Count > 0)
            {
                PackIn.Alerts = new List<MFTAlert>();
                int FirstO = -1;
                for (int i = 0; i < Alerts.Count; ++i)
                {
                    MFTAlert item = Alerts[i];
                    int n = item.ClassSize;
                    if (n > BytesAvail)
                    {
                        break;
                    }
                    PackIn.Alerts.Add(item);
                    FirstO = i;
                    BytesAvail -= n;
                }
                if (FirstO >= 0)
                {
                    this.Alerts.RemoveRange(0, FirstO + 1);		        // remove those added to PackIn above
                }
            }

            // Same prefix pattern for completed actions.
            if (this.CompletedActions != null && this.CompletedActions.Count > 0)
            {
                PackIn.CompletedActions = new List<MFTCompletedAction>();
                int FirstO = -1;
                for (int i = 0; i < CompletedActions.Count; ++i)
                {
                    MFTCompletedAction item = CompletedActions[i];
                    int n = item.ClassSize;
                    if (n > BytesAvail)
                    {
                        break;
                    }
                    PackIn.CompletedActions.Add(item);
                    FirstO = i;
                    BytesAvail -= n;
                }
                if (FirstO >= 0)
                {
                    this.CompletedActions.RemoveRange(0, FirstO + 1);		        // remove those added to PackIn above
                }
            }

            // Same prefix pattern for job statistics, which come last among the status lists.
            if (this.JobStatistics != null && this.JobStatistics.Count > 0)
            {
                PackIn.JobStatistics = new List<MFTJobStatistics>();
                int FirstO = -1;
                for (int i = 0; i < this.JobStatistics.Count; ++i)
                {
                    MFTJobStatistics item = this.JobStatistics[i];
                    int n = item.ClassSize;
                    if (n > BytesAvail)
                    {
                        break;
                    }
                    PackIn.JobStatistics.Add(item);
                    FirstO = i;
                    BytesAvail -= n;
                }
                if (FirstO >= 0)
                {
                    this.JobStatistics.RemoveRange(0, FirstO + 1);		        // remove those added to PackIn above
                }
            }

            // Single objects move whole only when their size is strictly less than the remaining
            // budget. Otherwise they stay on the instance for a later call.
            if (this.SystemStatistics != null)
            {
                int n = this.SystemStatistics.ClassSize;
                if (n < BytesAvail)
                {
                    PackIn.SystemStatistics = this.SystemStatistics;
                    this.SystemStatistics = null;
                    BytesAvail -= n;
                }
            }

            if (this.MELRADEXExData != null)
            {
                // This uses the same estimate as ClassSize for MELRADEXExData: 256 bytes of
                // overhead plus 2 bytes per character of its ToString text. For example, 100
                // characters gives 256 + 200 = 456. Both places must change together.
                int n = 16 * 16 + ((this.MELRADEXExData.ToString() ?? string.Empty).Length * 2);
                if (n < BytesAvail)
                {
                    // Moving the exception data clears it on the instance, so it is sent exactly
                    // once.
                    PackIn.MELRADEXExData = this.MELRADEXExData;
                    this.MELRADEXExData = null;
                    BytesAvail -= n;
                }
            }

            // Conditionally generated - for System Performance page in AdminTools
            if (this.HubTotalStatistics != null)
            {
                // Moved whole when it fits, before SystemSummary and the hub list.
                int n = this.HubTotalStatistics.ClassSize;
                if (n < BytesAvail)
                {
                    PackIn.HubTotalStatistics = this.HubTotalStatistics;
                    this.HubTotalStatistics = null;
                    BytesAvail -= n;
                }
            }

            // Checked before HubStatistics and SortFieldList, so it takes budget ahead of those
            // two lists.
            if (this.SystemSummary != null)
            {
                int n = this.SystemSummary.ClassSize;
                if (n < BytesAvail)
                {
                    PackIn.SystemSummary = this.SystemSummary;
                    this.SystemSummary = null;
                    BytesAvail -= n;
                }
            }

            // Conditionally generated - for System Performance page in AdminTools
            if (this.HubStatistics != null && this.HubStatistics.Count > 0)
            {
                // Same prefix pattern for hub statistics.
                PackIn.HubStatistics = new List<HubStatistic>();
                int FirstO = -1;
                for (int i = 0; i < this.HubStatistics.Count; ++i)
                {
                    HubStatistic item = this.HubStatistics[i];
                    int n = item.ClassSize;
                    if (n > BytesAvail)
                    {
                        break;
                    }
                    PackIn.HubStatistics.Add(item);
                    FirstO = i;
                    BytesAvail -= n;
                }
                if (FirstO >= 0)
                {
                    this.HubStatistics.RemoveRange(0, FirstO + 1);		        // remove those added to PackIn above
                }
            }

            // Last in the order, so this list only gets the bytes every earlier member left.
            if (this.SortFieldList != null && this.SortFieldList.Count > 0)
            {
                PackIn.SortFieldList = new List<SortFieldEntry>();
                int FirstO = -1;
                for (int i = 0; i < this.SortFieldList.Count; ++i)
                {
                    SortFieldEntry item = this.SortFieldList[i];
                    int n = item.ClassSize;
                    if (n > BytesAvail)
                    {
                        break;
                    }
                    PackIn.SortFieldList.Add(item);
                    FirstO = i;
                    BytesAvail -= n;
                }
                if (FirstO >= 0)
                {
                    this.SortFieldList.RemoveRange(0, FirstO + 1);		        // remove those added to PackIn above
                }
            }

            // If none left, mark as end of status
            if (this.RuleSets == null || this.RuleSets.Count == 0)
                if (this.RuleSetGroups == null || this.RuleSetGroups.Count == 0)
                    if (this.ComputerGroups == null || this.ComputerGroups.Count == 0)
                        if (this.ServerItems == null || this.ServerItems.Count == 0)
                            if (this.VolumeItems == null || this.VolumeItems.Count == 0)
                                if (this.RootPathItems == null || this.RootPathItems.Count == 0)
                                    if (this.FileItems == null || this.FileItems.Count == 0)
                                        if (this.SubfolderItems == null || this.SubfolderItems.Count == 0)
                                            if (this.Alerts == null || this.Alerts.Count == 0)
                                                if (this.CompletedActions == null || this.CompletedActions.Count == 0)
                                                    if (this.JobStatistics == null || this.JobStatistics.Count == 0)
                                                        if (this.SystemStatistics == null)
                                                            if (this.MELRADEXExData == null)
                                                                if (this.HubTotalStatistics == null)
                                                                    if (this.HubStatistics == null || this.HubStatistics.Count == 0)
                                                                        if (this.SortFieldList == null || this.SortFieldList.Count == 0)
                                                                            if (this.SystemSummary == null)
                                                                            {
                                                                                // Reached only when every list on the instance is
                                                                                // null or empty and every single object is null.
                                                                                // Otherwise PackIn lacks EndOfReply, and the caller
                                                                                // must call again to send the rest.
                                                                                PackIn.Flags |= MFTFileStatusPkg_Flags.EndOfReply;			// events done - no more service data to send from this 
                                                                                this.Flags = MFTFileStatusPkg_Flags.None;
                                                                            }
            // When the reply is not finished, the instance still holds the unsent items along with
            // RequestId, TotalItemsAvailable and the other scalars for the next call.
            return (PackIn);
        }
    }
}
