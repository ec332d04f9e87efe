using System;

namespace SyncSQLDBLib
{
    /// <summary>
    /// Deletion marker (the Tombstones table); GuidKey, GuidKey2, BigIntKey and BigIntKey2 are
    /// generic key slots whose meaning depends on DeleteType.
    /// </summary>
    public class Tombstone
    {
        public Guid TombstoneId { get; set; }
        public Guid GuidKey { get; set; }
        public Guid GuidKey2 { get; set; }
        public long BigIntKey { get; set; }
        public long BigIntKey2 { get; set; }
        public short DeleteType { get; set; }
        public DateTime DeleteDate { get; set; }
        public string Description { get; set; }
        public int Flags { get; set; }
    }
}
