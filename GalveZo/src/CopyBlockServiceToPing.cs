using System;
using SPIComServiceSetLib;

namespace GalveZo
{
    /// <summary>
    /// A service whose copy block task a delta copy pings while it works.
    /// </summary>
    internal class CopyBlockServiceToPing
    {
        internal ComServiceItem ComService { get; set; }
        internal Guid SourceId { get; set; }
        internal string Key => (ComService == null ? "" : ComService.ComServerNameUpper) + "|" + SourceId.ToString();
    }
}
