namespace MFTDesktop
{
    using System;

    /// <summary>
    /// Network adapter settings kept in an AgentAdapter row.
    /// </summary>
    public static class NetAdapterConfig
    {
        /// <summary>
        /// Bits of AgentAdapter.Flags: the row stands for a whole adapter type, and its three-state selection.
        /// </summary>
        [Flags]
        public enum NetAdapter_Flags : int
        {
            None = 0,
            Adapter_Type = 0x1,
            Adapter_IsSelected = 0x2,
            Adapter_IsDeselected = 0x4
        }
    }
}
