using System;
using System.Text;



namespace SyncSQLDBLib
{
    /// <summary>
    /// Used for requesting a job, relation and/or root path be deleted.  Because the SureSync
    /// desktop software supports a normalized database with one-to-many support our
    /// job deletion services must be flexible in requesting situations where nothing
    /// is being deleted, the job should be deleted but none of the other items and so fourth.
    /// For example, you may have a single RootPath in multiple relations.  Only set the RootPath
    /// to be deleted if the RootPath is no longer needed.
    /// </summary>
    public class DeleteJobRequest
    {

        /// <summary>
        /// The relation that needs removed.
        /// </summary>
        public int RelationId { get; set; }


        /// <summary>
        /// The RootPath that needs removed.
        /// </summary>
        public Guid RootPathId { get; set; }


        /// <summary>
        /// Perform the rootpath deletion.
        /// </summary>
        public bool DeleteRootPath { get; set; }


        /// <summary>
        /// Perform the relation deletion.
        /// </summary>
        public bool DeleteJob { get; set; }


        /// <summary>
        /// The 0:n0 format inserts group separators, so RelationId 12345 shows as "12,345" in an
        /// en-US culture.
        /// </summary>
        public override string ToString()
        {
            StringBuilder lsb = new StringBuilder(4096);

            lsb.AppendFormat("DeleteJobRequest RelationId={0:n0}", RelationId);
            lsb.AppendFormat(", RootPathId={0}", RootPathId);
            lsb.AppendFormat(", DeleteRootPath={0}", DeleteRootPath);
            lsb.AppendFormat(", DeleteJob={0}", DeleteJob);
            return lsb.ToString();
        }
        
    }
}
