using System;
using System.Threading.Tasks;

namespace MFTDbHubLib
{
    /// <summary>
    /// Blocking forms of the hub calls for callers that are not async: each waits on the written
    /// async method through SPIBase.ExecuteAsyncFunction, as HubDBGuid does.
    /// </summary>
    public partial class MFTDbHub
    {
        /// <summary>The hub database's "DatabaseGuid" control value.</summary>
        public Guid DBGuid => HubDBGuid;

        /// <summary>The options-first form callers use; opens MRUItem as InitializeHubDBAsync(MRUItem, Options) does.</summary>
        public Task<InitializeHubDBResponse> InitializeHubDBAsync(InitializeHubDBOptions Options, DbMRUItem MRUItem = null) => InitializeHubDBAsync(MRUItem, Options);

        public bool BuildDBConfigDataset(bool ForClient = false, int SourceAgentId = 0) => Wait(() => BuildDBConfigDatasetAsync(ForClient, SourceAgentId));

        /// <summary>Makes the server a hub (IsHub) or no longer one; returns the HubId assigned, 0 when removed.
        /// A failure is thrown, as the busy-hub check is not ignored.</summary>
        public short ChangeHubAssignment(int ServerId, bool IsHub)
        {
            ChangeHubAssignmentResponse Response = Wait(() => ChangeHubAssignmentAsync(ServerId, false, IsHub));
            if (Response.MELRADEXEx != null)
                throw Response.MELRADEXEx;
            return Response.HubIdAssigned;
        }

        public string ControlValueGet(string ItemName, string DefaultValue) => Wait(() => ControlValueGetAsync(ItemName, DefaultValue));
        public int ControlValueGet(string ItemName, int DefaultValue) => Wait(() => ControlValueGetAsync(ItemName, DefaultValue));
        public bool ControlValueGet(string ItemName, bool DefaultValue) => Wait(() => ControlValueGetAsync(ItemName, DefaultValue));
        public long ControlValueGet(string ItemName, long DefaultValue) => Wait(() => ControlValueGetAsync(ItemName, DefaultValue));
        public double ControlValueGet(string ItemName, double DefaultValue) => Wait(() => ControlValueGetAsync(ItemName, DefaultValue));
        public DateTime ControlValueGet(string ItemName, DateTime DefaultValue) => Wait(() => ControlValueGetAsync(ItemName, DefaultValue));
        public Guid ControlValueGet(string ItemName, Guid DefaultValue) => Wait(() => ControlValueGetAsync(ItemName, DefaultValue));

        public bool ControlValueSet(string ItemName, string NewValue) => Wait(() => ControlValueSetAsync(ItemName, NewValue));
        public bool ControlValueSet(string ItemName, int NewValue) => Wait(() => ControlValueSetAsync(ItemName, NewValue));
        public bool ControlValueSet(string ItemName, bool NewValue) => Wait(() => ControlValueSetAsync(ItemName, NewValue));
        public bool ControlValueSet(string ItemName, long NewValue) => Wait(() => ControlValueSetAsync(ItemName, NewValue));
        public bool ControlValueSet(string ItemName, double NewValue) => Wait(() => ControlValueSetAsync(ItemName, NewValue));
        public bool ControlValueSet(string ItemName, DateTime NewValue) => Wait(() => ControlValueSetAsync(ItemName, NewValue));
        public bool ControlValueSet(string ItemName, Guid NewValue) => Wait(() => ControlValueSetAsync(ItemName, NewValue));

        private static T Wait<T>(Func<Task<T>> Call) => SPIBaseSource.cSPI.ExecuteAsyncFunction(Call);
    }
}
