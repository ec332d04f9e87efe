/*
 * Holds one job's identity, its selection flag and its row counts in several tables, and derives a
 * display label and a formatted storage estimate from them.
 */
using System;
using System.Collections.Generic;
using MFTDbHubLib;
using WelreRix;

namespace MFTDbUILib
{
    class JobHistoryItem
    {
        public bool IsSelected { get; set; }
        public Guid RuleSetId { get; set; }
        public string JobGroupName { get; set; }
        public string JobName { get; set; }
        public List<Guid> RootPathIdList { get; set; }
        public List<int> RootGroupIdList { get; set; }
        public long FileStateRowCount { get; set; }
        public long FileIdDefinitionRowCount { get; set; }
        public long QueuedArchiveThinRowCount { get; set; }
        public long QueuedStateScansRowCount { get; set; }
        public long QueuedFolderScansRowCount { get; set; }
        public long CompletedActionsRowCount { get; set; }
        public long JobStatisticsRowCount { get; set; }
        public string DisplayName
        {
            get
            {
                // String concatenation treats a null part as empty, so a null JobGroupName gives "
                // - " followed by JobName.
                string Ans = JobGroupName + " - " + JobName;
                return Ans;
            }
        }
        public string StorageDisplay
        {
            get
            {
                // The estimate is a fixed 20000 plus a weighted sum of the row counts: with 10
                // FileState rows and all other counts zero it is 20000 + 10 * 1600 = 36000. The
                // checked block throws OverflowException if any product or the sum exceeds the
                // range of long.
                long Bytes = checked(20000
                    + FileStateRowCount * 1600
                    + FileIdDefinitionRowCount * 700
                    + QueuedArchiveThinRowCount * 400
                    + QueuedStateScansRowCount * 800
                    + QueuedFolderScansRowCount * 800
                    + CompletedActionsRowCount * 800
                    + JobStatisticsRowCount * 400);
                // The byte total is turned into display text by the shared formatter, with both of
                // its flags off.
                string Ans = SPIBaseSource.cSPI.SPI_FormatByteCount(Bytes, false, false);
                return Ans;
            }
        }
    }
}
