/*
 * Record for an access key tied to a file, with its expiry, client address, agent and audit
 * fields. The key itself serves as the generic identifier, and a set of share-group links hangs
 * off it.
 */
using System;
using System.Collections.Generic;

namespace MFTDbHubLib

{
    public class AccessKey : IIdentifier<Guid>
    {
        /// <summary>
        /// Starting with an empty set keeps ShareGroupAccessKeys non-null on a newly built key.
        /// </summary>
        public AccessKey()
        {
            ShareGroupAccessKeys = new HashSet<ShareGroupAccessKey>();
        }

        public Guid AccessKey1 { get; set; }
        public long FileId { get; set; }
        public string Register1 { get; set; }
        public string Register2 { get; set; }
        public string AuthGroups { get; set; }
        public string ClientIP { get; set; }
        public Int32 AgentId { get; set; }
        public string AccessPath { get; set; }
        public System.DateTime Expiration { get; set; }
        public int Flags { get; set; }
        public Int16 AlterHubId { get; set; }
        public System.DateTime AlterDate { get; set; }
        public string AlterUser { get; set; }

        public virtual ICollection<ShareGroupAccessKey> ShareGroupAccessKeys { get; set; }
        /// <summary>
        /// Generic code that reads or writes Id through IIdentifier&lt;Guid&gt; touches AccessKey1
        /// directly, so the two never differ.
        /// </summary>
        Guid IIdentifier<Guid>.Id { get { return AccessKey1; } set { AccessKey1 = value; } }
    }
}
