/*
 * Action record belonging to a trigger. It holds a Guid key and trigger key; name, description and
 * text; a busy flag, sequence, type, delay and priority adjustment; and source and destination
 * agents with paths. It also has two Guid and two long id slots, two flag fields and change
 * stamps. The interface Id maps to TriggerActionId.
 */
using System;

using LandaRia;
using SPIStdBaseWLib;
using SPIStdEnumLib;

using MFTDbHubLib;
using static SPIStdEnumLib.MFTEnums;

namespace MFTDbHubLib {
  public partial class TriggerAction : IIdentifier<System.Guid> {

    public System.Guid TriggerActionId { get; set; }
    public System.Guid TriggerId { get; set; }
    public string ActionName { get; set; }
    public string ActionDescription { get; set; }
    public string ActionText { get; set; }
    public bool IsBusy { get; set; }
    public short ActionSeq { get; set; }
    public short ActionType { get; set; }
    public short ActionDelay { get; set; }
    public short PriorityAdjust { get; set; }
    public int SourceAgentId { get; set; }
    public string SourcePath { get; set; }
    public int DestAgentId { get; set; }
    public string DestPath { get; set; }
    public System.Guid GuidId1 { get; set; }
    public System.Guid GuidId2 { get; set; }
    public long BigIntId1 { get; set; }
    public long BigIntId2 { get; set; }
    public int Flags { get; set; }
    public int Flags2 { get; set; }
    public short AlterHubId { get; set; }
    public System.DateTime AlterDate { get; set; }
    public string AlterUser { get; set; }

    /// <summary>
    /// Trigger is the related record and TriggerId holds its key. The two are not kept in step
    /// here.
    /// </summary>
    public virtual Trigger Trigger { get; set; }

    #region IIdentifier [for type safety]
    Guid IIdentifier<Guid>.Id {
      get { return TriggerActionId; }
      set { TriggerActionId = value; }
    } //Id
    #endregion IIdentifier [for type safety]
  } //class TriggerAction

} //namespace MFTDbHubLib
