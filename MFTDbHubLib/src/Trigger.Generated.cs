/*
 * Trigger record with a Guid key, event group key, name, description, type, a signaled flag, flags
 * and change stamps, plus its set of actions and a reference to its event group. The constructor
 * starts TriggerActions empty, and the interface Id maps to TriggerId.
 */
using System;
using System.Collections.Generic;

using LandaRia;
using SPIStdBaseWLib;
using SPIStdEnumLib;

using MFTDbHubLib;
using static SPIStdEnumLib.MFTEnums;

namespace MFTDbHubLib {
  public partial class Trigger : IIdentifier<System.Guid> {

    public Trigger() {
      TriggerActions = new HashSet<TriggerAction>();
    }

    public System.Guid TriggerId { get; set; }
    public System.Guid TriggerEventGroupId { get; set; }
    public string TriggerName { get; set; }
    public string TriggerDescription { get; set; }
    public short TriggerType { get; set; }
    public bool IsSignaled { get; set; }
    public int Flags { get; set; }
    public short AlterHubId { get; set; }
    public System.DateTime AlterDate { get; set; }
    public string AlterUser { get; set; }

    public virtual ICollection<TriggerAction> TriggerActions { get; set; }
    /// <summary>
    /// TriggerEventGroup and TriggerEventGroupId are separate members, and setting one here does
    /// not change the other.
    /// </summary>
    public virtual TriggerEventGroup TriggerEventGroup { get; set; }

    #region IIdentifier [for type safety]
    Guid IIdentifier<Guid>.Id {
      get { return TriggerId; }
      set { TriggerId = value; }
    } //Id
    #endregion IIdentifier [for type safety]
  } //class Trigger

} //namespace MFTDbHubLib
