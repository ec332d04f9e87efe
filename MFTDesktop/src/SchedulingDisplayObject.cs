/*
 * Display item for a schedule or an interval set in a list. DisplayName adds a kind suffix to Name
 * only when ID is not Guid.Empty. For example, an unsaved entry with ID Guid.Empty shows the bare
 * name.
 */
using System;
using MFTDbHubLib;

namespace MFTDesktop
{
    public class SchedulingDisplayObject
    {
        public Guid ID { get; set; } = Guid.Empty;
        public string Name { get; set; } = null;
        public bool IsIntervalSet { get; set; } = false;

        public string DisplayName
        {
            get
            {
                var hiddenText = "";
                if (this.ID != Guid.Empty)
                {
                    if (this.IsIntervalSet)
                    {
                        hiddenText = " - Interval Set";
                    }
                    else
                    {
                        hiddenText = " - Schedule";
                    }
                }
                return string.Format("{0}{1}", this.Name, hiddenText);
            }
        }
    }
}
